/*
 * Reads a Twitch channel's chat over an anonymous IRC WebSocket and turns selected lines into
 * timed speech lines, which other code reads through static properties. The static Tick picks the
 * wanted channel and creates one persistent instance on demand. Want opens or switches the socket.
 * Update sends the login once the socket opens, passes received text through Handle and paces
 * queued lines into Speaking. The socket runs on pool threads and reaches the main thread only
 * through two concurrent queues and the volatile cstate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Jalsafen
{
    public sealed class StreamChat : MonoBehaviour
    {
        /// <summary>Off: no chat is read at all.
        /// Viewer: only your own chat. Chat: the channel's viewers (`!pip <text>` opt-in).</summary>
        public enum Mode { Off = 0, Viewer = 1, Chat = 2 }

        private static StreamChat inst;
        private static Mode mode;
        private static bool loaded, modeExplicit;
        private static string viewer = "";

        /// <summary>Which chat lines are turned into speech bubbles. Stored per machine;
        /// defaults to Chat when nothing was chosen.</summary>
        public static Mode CurrentMode
        {
            get { Load(); return mode; }
            // Load runs before the write so a later first Load cannot overwrite the chosen mode.
            // Marking the choice explicit lets WantedChannel fall back to the linked channel.
            set { Load(); mode = value; modeExplicit = true;
                try { PlayerPrefs.SetInt("ps_voice_mode", (int)value); PlayerPrefs.Save(); } catch { } }
        }
        /// <summary>Login allowed past the gate while on Viewer — typically the local
        /// Twitch login so YOU talk to your pet.</summary>
        public static string Viewer
        {
            get { Load(); return viewer; }
            // The login is lowercased and stripped of a leading @ so it matches the lowercased
            // sender names Handle compares. Clean caps it at 25 characters.
            set { Load(); viewer = Clean((value ?? "").Trim().TrimStart('@').ToLowerInvariant(), 25);
                try { PlayerPrefs.SetString("ps_voice_user", viewer); PlayerPrefs.Save(); } catch { } }
        }

        private static void Load()
        {
            if (loaded) return;
            // The flag is set before reading, so a failing PlayerPrefs read is not retried on
            // every access.
            loaded = true;
            try
            {
                modeExplicit = PlayerPrefs.HasKey("ps_voice_mode");
                // Stored values outside 0..2 are clamped. With no stored key the mode reads as
                // Chat, but modeExplicit stays false.
                mode = (Mode)Mathf.Clamp(PlayerPrefs.GetInt("ps_voice_mode", (int)Mode.Chat), 0, 2);
                viewer = PlayerPrefs.GetString("ps_voice_user", "");
            }
            catch { }
        }

        public struct Line
        {
            public string from, text;
            /// <summary>
            /// Unscaled seconds: the time the line was heard, overwritten with the time it starts
            /// showing.
            /// </summary>
            public float t;
        }

        public static Line Speaking { get { return inst ? inst.current : new Line(); } }
        public static Line LastHeard { get { return inst ? inst.last : new Line(); } }
        public static int State { get { return inst ? inst.state : 0; } }
        public static string Channel { get { return inst ? inst.channel : ""; } }

        public const float LineSeconds = 6.5f;

        private readonly Queue<Line> queue = new Queue<Line>();
        private Line current, last;
        private float nextLineAt;
        private string channel = "";     // "" = no socket wanted
        private float retryAt;
        private int state;               // 0 none 1 connecting 2 joined 3 backoff
        private int retries;
        private bool sentHello;

        // WebSocket I/O on a pool thread. Unity networking/thread APIs stay on main.
        private ClientWebSocket cws;
        private readonly ConcurrentQueue<string> inQ = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<string> outQ = new ConcurrentQueue<string>();
        private volatile int cstate;     // 0 connecting 1 open 2 closed

        /// Creates the chat reader on demand and points it at the wanted channel.
        /// Anonymous read-only connection.
        public static void Tick()
        {
            Load();
            var want = WantedChannel();
            if (string.IsNullOrEmpty(want) && !inst) return;   // never heard a line, nothing asked
            if (!inst)
            {
                var g = new GameObject("StreamChat");
                DontDestroyOnLoad(g);
                inst = g.AddComponent<StreamChat>();
            }
            // Once an instance exists it receives Want even with an empty channel, so turning chat
            // off closes its socket.
            inst.Want(want);
        }

        /// The live Twitch channel of the signed-in user when known — else, once a mode
        /// was chosen explicitly, the linked Twitch channel.
        private static string WantedChannel()
        {
            if (mode == Mode.Off) return "";   // no IRC socket at all while muted
            var live = TwitchLink.MeLive && TwitchLink.LiveSite(Online.UserName) == TwitchLink.Site.Twitch
                ? TwitchLink.LiveChannel(Online.UserName)
                : null;
            if (!string.IsNullOrEmpty(live)) return live.ToLowerInvariant();
            // Without a live Twitch channel, a defaulted mode never connects; the linked channel
            // is used only after the user chose a mode.
            if (!modeExplicit) return "";
            TwitchLink.Twitch.RefreshStatus(false);
            if (!Online.SignedIn || !TwitchLink.Twitch.Linked) return "";
            return (TwitchLink.Twitch.Channel ?? "").ToLowerInvariant();
        }

        private void Want(string ch)
        {
            // Any channel change, including to "", drops the socket, backoff, queued lines and the
            // showing line, so nothing from the old channel carries over.
            if (ch != channel)
            {
                Close();
                channel = ch;
                state = 0;
                retries = 0;
                retryAt = 0;
                queue.Clear();
                current = new Line();
            }
            if (string.IsNullOrEmpty(channel)) return;
            // Connects only from idle or backoff, and only once the backoff deadline has passed.
            // Clearing sentHello makes Update send the login for the new socket. The environment
            // variable overrides the server address.
            if ((state == 0 || state == 3) && Time.unscaledTime >= retryAt)
            {
                state = 1;
                Open(Environment.GetEnvironmentVariable("JALSAFEN_STREAM_CHAT") ?? "wss://irc-ws.chat.twitch.tv:443");
                sentHello = false;
            }
        }

        private void Update()
        {
            if (string.IsNullOrEmpty(channel)) return;
            int ws = State_();
            // When the socket first reports open, a justinfan nick with a random suffix from 10000
            // to 99998 is sent and the channel is joined. State becomes joined without waiting for
            // a server reply.
            if (state == 1 && ws == 1 && !sentHello)
            {
                sentHello = true;
                string nick = "justinfan";
                int r = UnityEngine.Random.Range(10000, 99999);
                Send("NICK " + nick + r.ToString());
                Send("JOIN #" + channel);
                state = 2;
                retries = 0;
            }
            // A closed socket while connecting or joined schedules a reconnect with quadratic
            // backoff capped at 60 s. Retries 1 to 5 wait 3, 12, 27, 48 and 60 seconds. A
            // successful login resets retries.
            if ((state == 1 || state == 2) && ws == 2)
            {
                state = 3;
                retries++;
                retryAt = Time.unscaledTime + Mathf.Min(60f, 3f * retries * retries);
            }

            // At most 50 socket messages are handled per frame. Each message may hold several
            // CRLF-ended IRC lines, which are split here and stripped of the CR.
            for (int k = 0; k < 50; k++)
            {
                string raw = Recv();
                if (raw == null) break;
                foreach (var ln in raw.Split('\n'))
                    Handle(ln.TrimEnd('\r'));
            }

            // A showing line clears after LineSeconds. A queued line replaces it no sooner than
            // 3.2 s after the previous one started, so a line may be cut short.
            if (!string.IsNullOrEmpty(current.text) && Time.unscaledTime - current.t > LineSeconds)
                current = new Line();
            if (queue.Count > 0 && Time.unscaledTime >= nextLineAt)
            {
                current = queue.Dequeue();
                current.t = Time.unscaledTime;
                nextLineAt = Time.unscaledTime + 3.2f;
                Sfx.Play("ui", 0.35f, 0.15f);
            }
        }

        /// From Twitch IRC: replies to PING; ":nick!... PRIVMSG #ch :text". Everything
        /// else (JOIN/PART/NOTICE/code-001/MODE) is ignored.
        void Handle(string line)
        {
            if (line.Length == 0) return;
            if (line.StartsWith("PING"))
            {
                // Echoes the server's token back: "PING :x" becomes "PONG :x".
                Send("PONG" + line.Substring(4));
                return;
            }
            int at = line.IndexOf(" PRIVMSG #", StringComparison.Ordinal);
            // The line must begin with a prefix and contain PRIVMSG. The sender is the nick
            // between ':' and the first '!', which must be non-empty and come before PRIVMSG.
            if (at < 0 || line[0] != ':') return;
            int bang = line.IndexOf('!');
            if (bang < 2 || bang > at) return;
            string from = line.Substring(1, bang - 1).ToLowerInvariant();
            int colon = line.IndexOf(" :", at, StringComparison.Ordinal);
            if (colon < 0) return;
            string text = line.Substring(colon + 2);
            // For a /me action, the 8-character prefix and the trailing \x01 are removed, leaving
            // only the action text.
            if (text.StartsWith("\x0001ACTION ")) text = text.Substring(8).TrimEnd((char)1);

            if (mode == Mode.Viewer)
            {
                // Only the configured viewer's own lines pass.
                if (string.IsNullOrEmpty(viewer) || from != viewer) return;
                // In Viewer mode a leading "!pip " is optional and stripped, while any other !
                // command is dropped.
                if (text.StartsWith("!pip ", StringComparison.OrdinalIgnoreCase)) text = text.Substring(5);
                else if (text.StartsWith("!")) return;
            }
            else if (mode == Mode.Chat)
            {
                if (!text.StartsWith("!pip ", StringComparison.OrdinalIgnoreCase)) return;
                text = text.Substring(5);
            }
            else return;
            text = Clean(text, 90);
            if (text.Length == 0) return;
            var l = new Line { from = from, text = text, t = Time.unscaledTime };
            last = l;
            // The queue keeps the newest lines. When it is full (3 in Chat, 4 in Viewer), the
            // oldest is discarded first. last records every accepted line, even one dropped later.
            if (queue.Count >= (mode == Mode.Chat ? 3 : 4))
                queue.Dequeue();
            queue.Enqueue(l);
        }

        /// Link-like words become "[link]", control characters and word joiners are
        /// dropped, and the result is cut to max characters with an ellipsis.
        static string Clean(string s, int max)
        {
            var b = new StringBuilder(s.Length);
            foreach (var token in s.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var w = token;
                var dl = w.ToLowerInvariant();
                if (dl.StartsWith("http") || dl.StartsWith("www.")
                    || dl.Contains(".com") || dl.Contains(".gg/") || dl.Contains(".tv/"))
                    w = "[link]";
                if (b.Length > 0) b.Append(' ');
                foreach (var c in w)
                    if (!char.IsControl(c) && c != '\u2060') b.Append(c);
                // Stops once max is reached; the last word may overshoot, which the cut below
                // handles.
                if (b.Length >= max) break;
            }
            var t = b.ToString();
            // An overlong result keeps max-1 characters, trimmed, plus one ellipsis. For example,
            // 95 characters with max 90 become at most 90.
            return t.Length > max ? t.Substring(0, max - 1).TrimEnd() + "\u2026" : t;
        }

        // ---- transport ---------------------------------------------------------

        void Open(string url)
        {
            Close();
            cstate = 0;
            var ws = new ClientWebSocket();
            cws = ws;
            // Connect, send and receive run on pool threads. Any exception ends the loops and
            // falls through to marking the socket closed.
            Task.Run(async () =>
            {
                try
                {
                    await ws.ConnectAsync(new Uri(url), CancellationToken.None);
                    cstate = 1;
                    // The sender polls outQ every 20 ms while open, sending each command as one
                    // UTF-8 text frame.
                    Task.Run(async () =>
                    {
                        while (ws.State == WebSocketState.Open)
                        {
                            string o;
                            if (outQ.TryDequeue(out o))
                            {
                                var b = Encoding.UTF8.GetBytes(o);
                                await ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None);
                            }
                            else await Task.Delay(20);
                        }
                    });
                    var buf = new byte[8192];
                    var sb = new StringBuilder();
                    while (ws.State == WebSocketState.Open)
                    {
                        var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                        if (r.MessageType == WebSocketMessageType.Close) break;
                        // Fragments accumulate until EndOfMessage. inQ holds at most 400 messages,
                        // and complete messages beyond that are dropped.
                        sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                        if (r.EndOfMessage)
                        {
                            if (inQ.Count < 400) inQ.Enqueue(sb.ToString());
                            sb.Length = 0;
                        }
                    }
                }
                catch { }
                // Only the socket that is still current reports closed, so a replaced socket
                // finishing late cannot mark its successor closed.
                if (ReferenceEquals(Volatile.Read(ref cws), ws)) cstate = 2;
            });
        }

        int State_() { return cstate; }

        /// <summary>
        /// Commands are queued only while the socket is open; earlier ones are discarded, which is
        /// why the login waits until Update sees cstate 1.
        /// </summary>
        void Send(string s) { if (cstate == 1) outQ.Enqueue(s); }

        string Recv()
        {
            string s;
            return inQ.TryDequeue(out s) ? s : null;
        }

        void Close()
        {
            try { if (cws != null) cws.Abort(); }
            catch { }
            cws = null;
            // Reports closed at once, and pending outgoing commands are cleared so they are never
            // sent on the next socket.
            cstate = 2;
            string x;
            while (outQ.TryDequeue(out x)) { }
        }

        private void OnDestroy()
        {
            Close();
            // Clears the static reference only if it still points here; the next Tick that wants a
            // channel creates a new instance.
            if (inst == this) inst = null;
        }
    }
}
