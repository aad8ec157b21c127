/*
 * Publishes the game's current status to the Discord desktop client as rich presence.
 * DiscordRichPresence samples game state every two seconds, serializes it with JsonUtility and
 * passes changed JSON to DiscordPresenceIpc.SetActivity, which only stores it in a volatile field.
 * A background task owned by DiscordPresenceIpc probes the local discord-ipc-0 to discord-ipc-9
 * pipes and sends the handshake. After READY it sends SET_ACTIVITY frames, at most one per fifteen
 * seconds and only after the previous one was acknowledged by its nonce. Disabling the component
 * disposes the IPC object, which cancels the task; re-enabling creates a fresh one.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;
using JsonUtility = UnityEngine.JsonUtility;
using MonoBehaviour = UnityEngine.MonoBehaviour;
using Time = UnityEngine.Time;

namespace Jalsafen
{
    /// <summary>
    /// Owns one background connection loop for its whole lifetime. The only input from the game
    /// thread is the activity string, and the only way to stop the loop is Dispose.
    /// </summary>
    internal sealed class DiscordPresenceIpc : IDisposable
    {
        /// <summary>
        /// Values follow declaration order (0 to 4) and are written as the first int of every frame
        /// header, so reordering the members changes the codes sent and recognised.
        /// </summary>
        private enum Opcode { Handshake, Frame, Close, Ping, Pong }
        private struct Packet { public Opcode opcode; public byte[] body; }

        /// <summary>
        /// Holds only the fields Session inspects. JsonUtility fills them by matching JSON key
        /// names, so the field names must match the keys in the replies exactly.
        /// </summary>
        [Serializable]
        private sealed class Reply
        {
            public string cmd;
            public string evt;
            public string nonce;
        }

        /// <summary>
        /// Read checks a frame's length against this before allocating its body; a negative or
        /// larger length is treated as a broken pipe.
        /// </summary>
        private const int MaxFrameBytes = 65536;
        /// <summary>
        /// Used three ways: as the wait for READY or for a SET_ACTIVITY reply, as the cap on a
        /// single pipe write, and as the pause before rescanning all pipes.
        /// </summary>
        private const int ReplyTimeoutMs = 10000;
        /// <summary>
        /// Sets the minimum spacing between SET_ACTIVITY frames; Session also polls every
        /// UpdateIntervalMs / 15 = 1000 ms.
        /// </summary>
        private const int UpdateIntervalMs = 15000;

        private readonly string applicationId;
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Guards disposed and the disposal of lifetime. Dispose reaches them from the game thread,
        /// and the end of Run reaches them from a pool thread.
        /// </summary>
        private readonly object shutdown = new object();
        /// <summary>
        /// Holds the latest JSON from SetActivity. It is volatile because the game thread writes it
        /// while Session reads it on another thread; null means nothing has been set.
        /// </summary>
        private volatile string activity;
        private bool disposed;

        public DiscordPresenceIpc(string applicationId)
        {
            ulong parsed;
            // NumberStyles.None accepts digits only, so the ID can be spliced into the handshake
            // JSON without escaping; zero and values beyond ulong are rejected as well.
            if (!ulong.TryParse(applicationId, NumberStyles.None, CultureInfo.InvariantCulture, out parsed) || parsed == 0)
                throw new ArgumentException("A Discord application ID is required.", "applicationId");
            this.applicationId = applicationId;
            // The loop starts without being awaited and runs until Dispose cancels lifetime; Run
            // handles its own failures.
            Task.Run(Run);
        }

        /// <summary>
        /// Only stores the string; Session picks it up on its next one-second tick and decides
        /// whether to send it.
        /// </summary>
        public void SetActivity(string activityJson) { activity = activityJson; }

        public void Dispose()
        {
            lock (shutdown)
            {
                // Repeated calls do nothing. Run's finally also sets disposed, so a late Dispose
                // does not cancel an already disposed source.
                if (disposed) return;
                disposed = true;
                lifetime.Cancel();
            }
        }

        private async Task Run()
        {
            var stop = lifetime.Token;
            try
            {
                using (var process = Process.GetCurrentProcess())
                {
                    // The pid is formatted once and reused in every SET_ACTIVITY frame of every
                    // session.
                    var pid = process.Id.ToString(CultureInfo.InvariantCulture);
                    while (!stop.IsCancellationRequested)
                    {
                        // Tries discord-ipc-0 through discord-ipc-9 in order. A session that ends
                        // normally moves on to the next index, as does any timeout, access or I/O
                        // failure; the same index is never retried.
                        for (var index = 0; index < 10; index++)
                        {
                            stop.ThrowIfCancellationRequested();
                            using (var pipe = new NamedPipeClientStream(".", "discord-ipc-" + index,
                                PipeDirection.InOut, PipeOptions.Asynchronous,
                                System.Security.Principal.TokenImpersonationLevel.Anonymous))
                            {
                                // Connect(0) does not wait: with no server on this name it throws
                                // TimeoutException at once. Session returns only when the client
                                // sends Close, and a dropped pipe's EndOfStreamException is an
                                // IOException absorbed here too.
                                try { pipe.Connect(0); await Session(pipe, pid, stop); }
                                catch (TimeoutException) { continue; }
                                catch (UnauthorizedAccessException) { continue; }
                                catch (IOException) { continue; }
                            }
                        }
                        // After all ten names are tried, waits ten seconds before scanning again.
                        // Cancellation during the wait leaves through the
                        // OperationCanceledException filter below.
                        await Task.Delay(ReplyTimeoutMs, stop);
                    }
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
            finally { lock (shutdown) { disposed = true; lifetime.Dispose(); } }
        }

        private async Task Session(NamedPipeClientStream pipe, string pid, CancellationToken stop)
        {
            // The linked source lets the finally block cancel this session's pending read without
            // touching lifetime.
            using (var session = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                var token = session.Token;
                await Write(pipe, Opcode.Handshake, Encoding.UTF8.GetBytes("{\"v\":1,\"client_id\":\"" + applicationId + "\"}"), token);
                var timer = Stopwatch.StartNew();
                // Times are in milliseconds on timer. deadline starts at ten seconds for receiving
                // READY, and a nextUpdate of zero lets the first activity go out as soon as READY
                // arrives.
                long deadline = ReplyTimeoutMs, nextUpdate = 0;
                // pending holds the nonce of the SET_ACTIVITY awaiting a reply. sent is the JSON
                // last sent, so an unchanged activity is not resent.
                string pending = null, sent = null;
                var ready = false;
                // One read is always outstanding. The loop checks IsCompleted instead of awaiting
                // it, so it can still send updates and enforce deadlines while no data arrives.
                var incoming = Read(pipe, token);
                try
                {
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        if (incoming.IsCompleted)
                        {
                            var packet = await incoming;
                            // A Close from the client ends the session normally, and Run then
                            // tries the next pipe index.
                            if (packet.opcode == Opcode.Close) break;
                            // The Ping body is echoed back in a Pong. Opcodes other than Close,
                            // Ping and Frame fall through every check and are ignored.
                            if (packet.opcode == Opcode.Ping) await Write(pipe, Opcode.Pong, packet.body, token);
                            if (packet.opcode == Opcode.Frame)
                            {
                                Reply reply;
                                try { reply = JsonUtility.FromJson<Reply>(Encoding.UTF8.GetString(packet.body)); }
                                catch (ArgumentException) { throw new IOException("Invalid Discord RPC reply."); }
                                // An ERROR event, or a body that parses to null, ends the session
                                // as an I/O failure so Run moves on.
                                if (reply == null || reply.evt == "ERROR") throw new IOException("Discord rejected the request.");
                                if (reply.cmd == "DISPATCH" && reply.evt == "READY") ready = true;
                                // Only the reply carrying the current nonce clears pending; an
                                // older or unrelated SET_ACTIVITY reply leaves the wait in place.
                                if (reply.cmd == "SET_ACTIVITY" && reply.nonce == pending) pending = null;
                            }
                            incoming = Read(pipe, token);
                        }
                        var now = timer.ElapsedMilliseconds;
                        // The deadline applies only while waiting, either for READY or for the
                        // reply to the last SET_ACTIVITY. Once idle, the session can stay open
                        // indefinitely.
                        if ((!ready || pending != null) && now >= deadline) throw new TimeoutException();
                        var latest = activity;
                        // Sends when READY was seen, nothing is in flight and the JSON differs
                        // from the last one sent. Non-null updates keep the 15 s spacing: after a
                        // send at 0 s, a change at 3 s goes out at 15 s, and changes in between
                        // collapse into the latest. A null activity skips the spacing and is sent
                        // as JSON null.
                        if (ready && pending == null && latest != sent && (latest == null || now >= nextUpdate))
                        {
                            pending = Guid.NewGuid().ToString("N");
                            // latest is inserted raw, so it must already be a JSON object or null.
                            var frame = "{\"cmd\":\"SET_ACTIVITY\",\"args\":{\"pid\":" + pid + ",\"activity\":" + (latest ?? "null") + "},\"nonce\":\"" + pending + "\"}";
                            await Write(pipe, Opcode.Frame, Encoding.UTF8.GetBytes(frame), token);
                            // Both the reply deadline and the spacing are measured from after the
                            // write completes.
                            deadline = timer.ElapsedMilliseconds + ReplyTimeoutMs;
                            nextUpdate = timer.ElapsedMilliseconds + UpdateIntervalMs;
                            sent = latest;
                        }
                        // Wakes when a frame arrives or after one second. If the token is
                        // cancelled, the delay ends and the check at the top of the loop throws.
                        await Task.WhenAny(incoming, Task.Delay(UpdateIntervalMs / 15, token));
                    }
                }
                finally
                {
                    // Cancelling and disposing first makes the outstanding read end. Awaiting it
                    // afterwards ensures no read is still running on the disposed pipe when the
                    // method returns, and its expected failures are swallowed.
                    session.Cancel();
                    pipe.Dispose();
                    try { await incoming; }
                    catch (OperationCanceledException) { }
                    catch (IOException) { }
                    catch (ObjectDisposedException) { }
                }
            }
        }

        /// <summary>
        /// A frame is an 8-byte header followed by the body. The header holds the opcode int and
        /// then the body length int, both in BitConverter's machine byte order.
        /// </summary>
        private static async Task<Packet> Read(Stream pipe, CancellationToken token)
        {
            var header = new byte[8];
            await ReadAll(pipe, header, token);
            var length = BitConverter.ToInt32(header, 4);
            // Checked before allocation so a corrupt header cannot request a huge buffer.
            if (length < 0 || length > MaxFrameBytes) throw new IOException("Invalid Discord RPC frame length.");
            // The opcode is cast without a range check; unknown values reach Session and are
            // ignored there.
            var packet = new Packet { opcode = (Opcode)BitConverter.ToInt32(header, 0), body = new byte[length] };
            await ReadAll(pipe, packet.body, token);
            return packet;
        }

        private static async Task ReadAll(Stream pipe, byte[] bytes, CancellationToken token)
        {
            var offset = 0;
            // ReadAsync may return fewer bytes than requested, so this loops until the buffer is
            // full.
            while (offset < bytes.Length)
            {
                var read = await pipe.ReadAsync(bytes, offset, bytes.Length - offset, token);
                // Zero bytes means the other end closed. EndOfStreamException is an IOException,
                // which Run catches.
                if (read == 0) throw new EndOfStreamException();
                offset += read;
            }
        }

        private static async Task Write(Stream pipe, Opcode opcode, byte[] body, CancellationToken token)
        {
            // Header and body go into one buffer so each frame is a single write. For example, an
            // 8-byte body gives a 16-byte buffer with 8 stored at offset 4.
            var data = new byte[8 + body.Length];
            BitConverter.GetBytes((int)opcode).CopyTo(data, 0);
            BitConverter.GetBytes(body.Length).CopyTo(data, 4);
            body.CopyTo(data, 8);
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // Each write gets its own ten-second limit on top of the session token.
                limit.CancelAfter(ReplyTimeoutMs);
                try { await pipe.WriteAsync(data, 0, data.Length, limit.Token); }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                { throw new TimeoutException(); }
            }
        }
    }

    /// <summary>
    /// Unity component that turns game state into the activity JSON. Presence is published only
    /// while it is enabled, and each enable starts a new connection.
    /// </summary>
    public sealed class DiscordRichPresence : MonoBehaviour
    {
        private const string ApplicationId = "123456789012345678";
        private const string ShardImage = "https://play-voxel.example/icons/icon-512.png";
        private const string RegionsUrl = "https://play-voxel.example/#realms-sec";
        private const string Separator = " · ";

        /// <summary>
        /// The Activity and Artwork subclasses exist because JsonUtility writes the serializable
        /// fields of the object's runtime type. Choosing a subclass therefore decides which
        /// optional keys, such as details_url, state_url or small_url, appear in the JSON.
        /// </summary>
        [Serializable] private class Artwork
        {
            public string large_image;
            public string large_text;
        }

        [Serializable] private class HeroArtwork : Artwork
        {
            public string large_url = "https://play-voxel.example/#classes-sec";
            public string small_image = ShardImage;
            public string small_text = "DrariRa";
        }

        [Serializable] private sealed class RankedArtwork : HeroArtwork { public string small_url; }

        [Serializable] private sealed class Timestamps { public long start; }
        [Serializable] private sealed class Button { public string label, url; }
        [Serializable] private class Activity
        {
            public string details;
            public string state;
            public Timestamps timestamps;
            public Button[] buttons;
        }
        /// <summary>
        /// Title-screen variant, which always uses the shard image and game name as its artwork.
        /// </summary>
        [Serializable] private sealed class MenuActivity : Activity { public Artwork assets = new Artwork { large_image = ShardImage, large_text = "DrariRa" }; }
        [Serializable] private class HeroActivity : Activity { public HeroArtwork assets; }
        [Serializable] private sealed class RegionActivity : HeroActivity { public string details_url = RegionsUrl; }
        [Serializable] private class RankedActivity : Activity { public string state_url; public RankedArtwork assets; }
        [Serializable] private sealed class RankedRegionActivity : RankedActivity { public string details_url = RegionsUrl; }
        private DiscordPresenceIpc ipc;
        private long sessionStart;
        /// <summary>
        /// The realtime at which Update next samples the game state.
        /// </summary>
        private double nextSample;
        /// <summary>
        /// The JSON last handed to the IPC, used to skip unchanged samples. It is cleared on
        /// disable so the first sample after re-enabling is always sent.
        /// </summary>
        private string lastActivity;

        private void Awake()
        {
            // Approximates the Unix second the application started: current Unix time minus
            // seconds since startup, so a clock reading T with 100 s elapsed gives T − 100. It is
            // sent as the activity start timestamp.
            sessionStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - (long)Time.realtimeSinceStartupAsDouble;
        }

        private void OnEnable()
        {
            ipc = new DiscordPresenceIpc(ApplicationId);
            // Zero makes the next Update sample immediately.
            nextSample = 0;
        }

        private void Update()
        {
            var now = Time.realtimeSinceStartupAsDouble;
            // Samples at most every two seconds, and the IPC further limits sends to one per
            // fifteen seconds.
            if (now < nextSample) return;
            nextSample = now + 2;
            var activity = JsonUtility.ToJson(Capture());
            // Comparing the serialized strings catches a change in any field, including location
            // or rank.
            if (activity == lastActivity) return;
            lastActivity = activity;
            ipc.SetActivity(activity);
        }

        private void OnDisable()
        {
            // Dispose cancels the background loop; the next OnEnable creates a new IPC and
            // connection.
            if (ipc != null) ipc.Dispose();
            ipc = null;
            lastActivity = null;
        }

        private Activity Capture()
        {
            var player = Player.I;
            Activity activity;
            // The menu state covers no player object, class selection, hero exit and a lost seat.
            // Its details read "Choosing a hero" only when online is ready and the seat is still
            // held.
            if (!player || Game.ChoosingClass || Online.HeroExitActive || Online.SeatLost)
                activity = new MenuActivity
                {
                    details = Loc.T(Online.Ready && !Online.SeatLost ? "Choosing a hero" : "At the title screen"),
                    state = Loc.T("Voxel action RPG")
                };
            else
            {
                var cls = player.cls.ToString();
                var classLabel = Loc.T(cls);
                bool showRegion;
                var location = Location(player, out showRegion);
                // The rank is looked up only for a non-guest account hero outside a trial, with a
                // positive character ID and an existing HUD. Otherwise it stays zero and the
                // unranked layout is used.
                var rank = Game.AccountHero && !Game.Trial && !Online.Guest && Online.CharId > 0 && Hud.I
                    ? Hud.I.OwnHeroPlateRank() : 0;
                // Builds the class and level line, such as "<class> · Lv 12 · Group 3/4" when
                // PartyLabel returns a group suffix.
                var details = classLabel + Separator + Loc.T("Lv ") + player.level.ToString() + PartyLabel();
                HeroArtwork assets;
                if (rank > 0)
                {
                    var rankLabel = Loc.T("Level rank #") + rank.ToString(CultureInfo.InvariantCulture);
                    var rankUrl = "https://play-voxel.example/?view=rankings&lang=" + (Loc.Pt ? "pt" : "en");
                    // The region variants add a details_url key and are chosen only when Location
                    // reports a region.
                    var ranked = showRegion ? (RankedActivity)new RankedRegionActivity() : new RankedActivity();
                    ranked.state_url = rankUrl;
                    ranked.assets = new RankedArtwork
                    {
                        small_image = RankImage(rank),
                        small_text = rankLabel,
                        small_url = rankUrl
                    };
                    // Ranked heroes get the rank prefixed, giving "Level rank #2 · <class> · Lv
                    // 12".
                    details = rankLabel + Separator + details;
                    assets = ranked.assets;
                    activity = ranked;
                }
                else
                {
                    var hero = showRegion ? (HeroActivity)new RegionActivity() : new HeroActivity();
                    hero.assets = new HeroArtwork();
                    assets = hero.assets;
                    activity = hero;
                }
                assets.large_image = "https://play-voxel.example/admin/assets/icons06/class-" + cls.ToLowerInvariant() + ".webp";
                assets.large_text = classLabel;
                // The location goes in details, the upper line, and the class and level text goes
                // in state.
                activity.details = location;
                activity.state = details;
            }
            // Both branches share the same session start timestamp and the same two buttons.
            activity.timestamps = new Timestamps { start = sessionStart };
            activity.buttons = new[]
            {
                new Button { label = Loc.T("Play DrariRa"), url = "https://play-voxel.example/play/" },
                new Button { label = Loc.T("Join the Discord"), url = DiscordLink.Invite }
            };
            return activity;
        }

        // Names the situation rather than the zone: a boss interrupts the map and a class trial has none.
        private static string Location(Player player, out bool showRegion)
        {
            // showRegion stays false for trial, travel and boss results, so those never carry the
            // regions link.
            showRegion = false;
            if (Game.Trial) return Loc.T("Class trial");
            if (Game.Traveling) return Loc.T("Traveling between regions");
            var inDungeon = WorldGen.InDungeon(player.Pos);
            // A boss overrides the location only when the player is alive and outside a dungeon.
            if (!inDungeon && !player.dead && Boss.I && Boss.I.Engaged)
            { return Loc.T("Boss battle") + Separator + Loc.T(Boss.I.displayName); }
            showRegion = true;
            if (inDungeon) return Loc.T("Dungeon") + Separator + Loc.T(World.MapName);
            if (World.InSafeZone(player.Pos)) return Loc.T("Sanctuary") + Separator + Loc.T(World.SafeName);
            return Loc.T("Exploration") + Separator + Loc.T(World.MapName);
        }

        private static string RankImage(int rank)
        {
            // Ranks 1 to 3 have their own image; any other rank falls back to the shard image.
            switch (rank)
            {
                case 1: return "https://cdn.discordapp.com/emojis/1573650146154254427.png";
                case 2: return "https://cdn.discordapp.com/emojis/1573650151749197894.png";
                case 3: return "https://cdn.discordapp.com/emojis/1573650156778422284.png";
                default: return ShardImage;
            }
        }

        private static string PartyLabel()
        {
            // Party text appears only for account heroes outside trials, with a current social
            // context and a party.
            if (Game.Trial || !Game.AccountHero || !CoreSocial.ContextCurrent || !CoreSocial.HasParty) return "";
            var members = CoreSocial.State.members == null ? 0 : CoreSocial.State.members.Length;
            var limit = CoreSocial.Config == null ? 0 : CoreSocial.Config.maxParty;
            // Shown only when 2 ≤ members ≤ maxParty. A missing member list or config counts as 0
            // and gives an empty label, as does a solo party.
            return members >= 2 && members <= limit
                ? Separator + Loc.T("Group") + " " + members + "/" + limit : "";
        }
    }
}
