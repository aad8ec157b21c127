using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen
{
    /// <summary>Online co-op: shared rooms per place, host-assigned enemy ownership, enemy snapshots,
    /// and relayed hits and damage-over-time.</summary>
    public partial class Net : MonoBehaviour
    {
        /// <summary>
        /// While disconnected we count as host unless a reconnect grace is running, so a solo
        /// player simulates its own enemies.
        /// </summary>
        public static bool IsHost => Connected ? HostId == MyId : !Reconnecting;
        public static bool Reconnecting => I && Time.unscaledTime < I.graceUntil;
        /// <summary>
        /// Holding covers both the grace window and the first frames after a rejoin; hits and
        /// hand-offs are queued instead of sent during it.
        /// </summary>
        private static bool Holding => I && (Reconnecting || (I.rejoining && Connected));
        internal static void RefreshSeasonWardrobe()
        {
            if (I && Connected && Online.SignedIn) I.Send("{\"t\":\"bp\"}");
        }
        /// <summary>World event for the room; only the host broadcasts it.</summary>
        public static void SendWorldEvent(int map, int seed)
        {
            if (I && Connected && IsHost)
                I.Send(JsonUtility.ToJson(new SEv { a = map, sd = seed }));
        }

        /// <summary>Short-lived event hazard geometry, sent to the room.</summary>
        public static void EventHazard(int k, Vector3 a, Vector3 b, float f1, float f2)
        {
            if (I && Connected)
                I.Send(JsonUtility.ToJson(new SHz { a = k, x = R2(a.x), z = R2(a.z), dx = R2(b.x), dz = R2(b.z), d = f1, w = f2 }));
        }

        public static void Boot()
        {
            if (I) return;
            I = new GameObject("Net").AddComponent<Net>();
            DontDestroyOnLoad(I.gameObject);
        }

        // ---------- transport: one native ClientWebSocket per room ----------
        // Room keeps a thread-safe Send/TryRecv/State boundary; NativeLink.lifetime holds the link's task.
        private void TOpen(string url)
        {
            TClose();
            var link = new NativeLink();
            nativeLink = link;
            var socket = link.socket;
            link.lifetime = Task.Run(async () =>
            {
                var buf = new byte[NativeLink.MaxInbound];
                try
                {
                    await socket.ConnectAsync(new Uri(url), CancellationToken.None);
                    // State 1 is open and 2 is failed; a link that was never opened or was closed
                    // also reads as 2 through TState.
                    Volatile.Write(ref link.state, 1);
                    // Queued sends go out on their own loop, so they never wait for an inbound
                    // message.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            while (socket.State == WebSocketState.Open)
                            {
                                while (link.outgoing.TryDequeue(out var outbound))
                                {
                                    var bytes = Encoding.UTF8.GetBytes(outbound);
                                    await socket.SendAsync(new ArraySegment<byte>(bytes),
                                        WebSocketMessageType.Text, true, CancellationToken.None);
                                }
                                await Task.Delay(1);
                            }
                        }
                        catch { Volatile.Write(ref link.state, 2); }
                    });
                    var pending = new List<byte>();
                    while (socket.State == WebSocketState.Open)
                    {
                        var received = await socket.ReceiveAsync(
                            new ArraySegment<byte>(buf), CancellationToken.None);
                        if (received.MessageType == WebSocketMessageType.Close) break;
                        // Empty messages are skipped. A message longer than the buffer arrives in
                        // pieces, which are joined before it is queued as one text.
                        pending.AddRange(new ArraySegment<byte>(buf, 0, received.Count));
                        if (!received.EndOfMessage) continue;
                        if (pending.Count > 0) link.incoming.Enqueue(Encoding.UTF8.GetString(pending.ToArray()));
                        pending.Clear();
                    }
                    Volatile.Write(ref link.state, 2);
                }
                catch { Volatile.Write(ref link.state, 2); }
            });
        }
        private int TState()
        {
            NativeLink link = nativeLink;
            return link == null ? 2 : link.state;
        }
        private void TSend(string s) { NativeLink l = nativeLink; if (l != null && l.state == 1) l.outgoing.Enqueue(s); }
        private string TRecv()
        {
            NativeLink link = nativeLink;
            return link != null && link.incoming.TryDequeue(out var text) ? text : null;
        }
        private void TClose()
        {
            NativeLink link = nativeLink;
            nativeLink = null;
            if (link == null) return;
            // Abort makes the pending ReceiveAsync throw, which ends the link task through its
            // catch.
            try { link.socket.Abort(); } catch { }
            while (link.outgoing.TryDequeue(out _)) { }
            while (link.incoming.TryDequeue(out _)) { }
        }

        private void OnDestroy()
        {
            ResetDepthsPvpTransport();
            TClose();
        }

        private void OnApplicationPause(bool paused)
        {
            if (paused) { pausedAt = DateTime.UtcNow.Ticks; return; }
            if (pausedAt > 0 && (wantRoom))
            {
                // A pause of 5 s or more drops the socket so the frame loop reconnects instead of
                // trusting a silent link.
                if ((DateTime.UtcNow.Ticks - pausedAt) / TimeSpan.TicksPerSecond >= 5) TClose();
            }
            pausedAt = 0;
        }

        // Message types treated as one-shot events.
        private static bool Momentary(string t) =>
            t == "tg" || t == "ep" || t == "c" || t == "hz" || t == "ba" || t == "lt";

        // ---------- frame loop ----------
        private void Update()
        {
            TickDepthsTraps(Time.unscaledTime);
            float now = Time.realtimeSinceStartup;
            // A frame gap over 0.5 s marks the backlog as stale until it has been drained once.
            if (lastUpdateReal >= 0f && now - lastUpdateReal > 0.5f) staleDrain = true;
            lastUpdateReal = now;
            Telemetry.Tick();
            if (ArtAssets.ValidationMode || Online.LocalArtReview) return;
            Player me = Player.I;
            bool lode = me && World.Map == MapId.LodestarReaches && WorldGen.InDungeon(me.Pos);
            if (World.Map != MapId.LodestarReaches) lodestarDepthsPolicy = -1;
            if (!lode) lodestarDepthsUnsupported = lodestarDepthsConfirmed = false;
            bool sharedMap = me != null && !Game.ChoosingClass && !Game.Traveling
                && !Online.SeatLost && !Game.Trial
                && SharedRoomSpace(World.Map, me.Pos) && SharedRoomAdmitted();
            // A new place: leave the old room, and either join the new one or go solo.
            if (!sharedMap || ((wantRoom || graceUntil > 0f)
                && (roomMap != World.Map || roomLodestarDepths != lode)))
            {
                if (wantRoom || graceUntil > 0f) Disconnect();
                if (!sharedMap) return;
            }

            if (graceUntil > 0f && !Connected && Time.unscaledTime >= graceUntil) EndGrace();

            if (!wantRoom && Time.unscaledTime > retryAt) Connect(World.Map, lode);

            int s = TState();
            if (wantRoom && s == 2)
            {
                ResetDepthsPvpTransport();
                // Only a kick or join error in the backlog still matters.
                string m;
                while ((m = TRecv()) != null) if (m.Contains("\"kick\"") || m.Contains("\"err\"")) Handle(m);
                if (!wantRoom) return; // a kick or join error landed — that's final
                if (Online.SeatLost) { Disconnect(); return; }
                failures++;
                wantRoom = false;
                // The world counts as stale when others were known on this map but nothing was
                // heard for over 10 s; then a plain grace rejoin would keep a world keyed by the
                // old host's ids.
                bool stale = (Remotes.Count > 0 || unplaced.Count > 0) && roomMap == World.Map
                    && (DateTime.UtcNow.Ticks - lastHeardTicks) / TimeSpan.TicksPerMillisecond > 10000;
                if (Connected & stale) { StaleWorldReset(); return; }
                if (Connected && Remotes.Count > 0 && roomMap == World.Map)
                {
                    // An 8 s grace window keeps remotes and puppets in place and resends our
                    // previous id so the server can restore our seat.
                    graceUntil = Time.unscaledTime + 8f; prevId = MyId;
                    handedAt.Clear();
                    Connected = false; retryAt = Time.unscaledTime + 0.25f;
                    AddChat(null, "Connection lost - reconnecting...", false, true);
                    return;
                }
                // During grace, retries back off by 0.5 s per failure, capped at 2 s.
                if (graceUntil > 0f) { retryAt = Time.unscaledTime + Mathf.Min(2f, 0.5f * failures); return; }
                if (!Connected && failures == 3)
                    AddChat(null, SharedAdmissionHolding ? "Connection lost - reconnecting..."
                        : "Could not join the other heroes here - playing on your own for now. Retrying...", false, true);
                if (Connected) DropPuppets();
                HostId = ""; Connected = false;
                MyLeaderboardRank = 0; MyLeaderboardAccount = null;
                ClearRemotes();
                // Outside grace, the retry delay grows with the failure count, capped at 15 s.
                retryAt = Time.unscaledTime + Mathf.Min(15f, ElyRootMax * failures);
                return;
            }
            else if (wantRoom && s == 1 && !Connected)
            {
                string pending = null;
                // In the Depths room the welcome must be read before Hello; until it arrives the
                // link is left open and this frame does nothing more.
                if (roomLodestarDepths && !ReadLodestarDepthsWelcome(out pending)) return;
                rejoining = graceUntil > 0f; graceUntil = -1f;
                // The old host id is cleared on rejoin because the server elects the host again.
                if (rejoining) HostId = ""; // re-elected by the server
                Connected = true; failures = 0; Ping = (Time.unscaledTime - connectT) * 1000f;
                lastAppearance = ReferenceAppearance.Capture(me); appearanceT = 0.25f;
                lastPet = Pets.NetCode(me); lastLoadout = me.LoadoutWords();
                lastItemAura17 = ItemAuraPalette17.Capture(me.inv);
                lastHeardTicks = DateTime.UtcNow.Ticks; // no sighting yet — don't read "now" as "stale"
                Send(JsonUtility.ToJson(new Hello { name = HeroName(), cls = me.cls.ToString(), lv = me.level,
                    prev = rejoining ? prevId : null, fr = staleRejoin ? 1 : 0, dxp = WorldGen.DepthsAnnexVersion,
                    pvd = PvpDropLive ? 1 : 0,
                    av = 1, ap = lastAppearance, ia = lastItemAura17, pet = lastPet, title = Hud.HeroTitle(me), lo = lastLoadout,
                    x = R2(me.Pos.x), z = R2(me.Pos.z) }));
                if (pending != null) Handle(pending);
                // A far-off sentinel forces the first position update after joining to be sent.
                lastSentPos = Vector3.one * 9999f;
            }

            string msg = null; int drained = 0;
            while (drained++ < 400 && (msg = TRecv()) != null) Handle(msg);
            // msg is non-null only when the loop stopped on the 400 cap, so more messages may
            // still be waiting.
            bool more = msg != null;
            if (!more) staleDrain = false;

            if (Connected)
            {
                SendAppearance(me); SendState(me, false);
                FlushDots();
                TickLode(me);
                TickEly(me);
                TickDepths25();
                // Snapshots are sent only once a host is known, since ownership comes from the
                // host.
                if (!string.IsNullOrEmpty(HostId)) SendEnemies();
                if (!more)
                {
                    if (IsHost) AssignOwners(me);
                    if (RoomPv >= 2) HandAggro(me);
                    SweepStalePuppets();
                }
            }
        }

        // ---------- connection lost ----------

        // The world this client rendered is stale: drop everything keyed by the old host's ids,
        // our own netId'd enemies included, and rejoin through the grace path.
        private void StaleWorldReset()
        {
            int ds = 0;
            Rift.OnStaleWorld(); WorldEvents.OnStaleWorld();
            DropPuppets();
            foreach (Enemy e in Enemy.Active.ToArray())
                if (e && !e.puppet && e.netId != 0)
                {
                    Destroy(e.gameObject); ds++;
                }
            // Predicted kills belong to the old host's ids, so their dead marks are dropped with
            // them.
            foreach (int eid in predicted.Keys) deadIds.Remove(eid);
            heldHits.Clear(); predicted.Clear(); dots.Clear();
            handedAt.Clear(); pendingOwn.Clear(); noHandBack.Clear(); adoptedAt.Clear();
            ClearRemotes(); clocks.Clear();
            graceUntil = Time.unscaledTime + 8f; prevId = MyId; staleRejoin = true;
            Connected = false; HostId = ""; retryAt = Time.unscaledTime + 0.25f;
            AddChat(null, "Connection lost - reconnecting...", false, true);
        }

        // ---------- world hosting ----------

        // When a sweep is due, a non-host drops live puppets the host has not refreshed for 4 s.
        private void SweepStalePuppets()
        {
            if (sweepAt < 0 || Time.unscaledTime < sweepAt) return;
            sweepAt = -1;
            if (IsHost) return;
            int ds = 0;
            foreach (Enemy e in Enemy.Active.ToArray())
                if (e && e.puppet && !e.dead && e.netId != 0 && !(e.NetAge < 4f))
                {
                    Destroy(e.gameObject); ds++;
                }
        }

        private static List<Vector3> HeroPositions()
        {
            List<Vector3> list = new List<Vector3>();
            if (Player.I) list.Add(Player.I.Pos);
            foreach (RemotePlayer r in Remotes.Values) if (r && !r.dead) list.Add(r.Pos);
            return list;
        }

        /// <summary>Map a sender's clock onto ours and buffer for jitter. Returns: our-clock time.</summary>
        private float SenderTime(string sender, float ts, float floor, int stream, out float delay)
        {
            if (!clocks.TryGetValue(sender ?? "", out ClockSync sync)) clocks[sender ?? ""] = sync = new ClockSync();
            // The smallest sample is the clock offset plus the path's floor delay; a sample below it,
            // or more than 5 s above it, rebases the estimate. Samples taken under a hitch (over
            // 100 ms of frame) move neither the offset nor the jitter.
            float samp = Time.unscaledTime - ts;
            // The offset only drops instantly; upward drift creeps in at 1% per sample, so one
            // late packet cannot inflate it. A jump of more than 5 s is taken as a new clock and
            // rebases at once.
            if (!sync.init || samp < sync.off || samp > sync.off + 5f) { sync.off = samp; sync.init = true; }
            else if (Time.unscaledDeltaTime <= 0.1f) sync.off += (samp - sync.off) * 0.01f;
            // Jitter is how far this sample exceeds the clock minimum, smoothed and capped at 500 ms.
            if (Time.unscaledDeltaTime <= 0.1f)
                sync.jit += (Mathf.Min(0.5f, Mathf.Max(0f, samp - sync.off)) - sync.jit) * 0.1f;
            // Per-stream cadence: the buffer grows past the nominal gap by whatever the stream's
            // measured gap exceeds it.
            float nominal = stream == 0 ? 0.1f : 0.06666667f;
            float cadenceTol = stream == 0 ? 0.17f : 0.11f;
            const float orderTol = 1f;
            float dt = ts - sync.last[stream];
            // An on-cadence gap (within tolerance) raises the gap estimate to at least that gap; a
            // longer gap, read as a pause, only lets it decay by 5% of the gap. Example: gap 0.12,
            // dt 0.10 on stream 0 keeps 0.12 - 0.005 = 0.115.
            if (sync.last[stream] >= 0f && dt > 0f)
                sync.gap[stream] = dt <= cadenceTol ? Mathf.Max(dt, sync.gap[stream] - 0.05f * dt)
                    : Mathf.Max(0f, sync.gap[stream] - 0.05f * dt);
            // Out-of-order stamps within 1 s are ignored so a reordered packet does not rewind the
            // cadence baseline.
            if (dt > 0f || dt < -orderTol) sync.last[stream] = ts; // a stamp far in the past means the sender's clock restarted
            // The jitter buffer is the floor plus any excess of the measured gap over the nominal
            // cadence plus 2.2x jitter, clamped to [floor, 0.32 s]. Example: floor 0.05, gap 0.14
            // on stream 0, jitter 0.03 gives 0.05 + 0.04 + 0.066 = 0.156 s.
            delay = Mathf.Clamp(floor + Mathf.Max(0f, sync.gap[stream] - nominal) + sync.jit * 2.2f, floor, 0.32f);
            return ts + sync.off;
        }

        /// <summary>The sender's stamp in OUR clock, with no delay and no movement of the clock estimate
        /// (-1 when it carried none or the sender's clock is unknown).</summary>
        private float SenderClock(string sender, float ts) =>
            ts > 0f && clocks.TryGetValue(sender ?? "", out ClockSync sync) && sync.init
                ? ts + sync.off : -1f;

        /// <summary>Send snapshots of our own enemies near any hero, busy ones more often, within the frame budget.</summary>
        private void SendEnemies()
        {
            snapT -= Time.unscaledDeltaTime;
            if (snapT > 0f) return;
            // The 0.1 s period carries leftover time forward but never waits less than 20 ms; a
            // long hitch does not burst several sends.
            snapT = Mathf.Max(0.02f, snapT + 0.1f);
            float now = Time.unscaledTime;
            sendList.Clear();
            foreach (Enemy e in Enemy.Active)
                if (e && !e.dead && !e.puppet && !e.PersonalLootSource && e.netId != 0 && !e.illusion && DepthsSendAllowed25(e))
                    sendList.Add(e);
            List<float> buf = sendBuf;
            buf.Clear();
            int count = sendList.Count, cost = 0;
            // The cursor rotates the start so enemies cut off by the frame budget go first next
            // time.
            if (sendCursor >= count) sendCursor = 0;
            Vector3 mine = Player.I ? Player.I.Pos : Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                Enemy e = sendList[(sendCursor + i) % count];
                float nearest = 1e9f;
                foreach (RemotePlayer r in Remotes.Values)
                    if (r && !r.dead) nearest = Mathf.Min(nearest, (r.Pos - e.Pos).sqrMagnitude);
                bool watched = nearest < 55f * 55f;
                // Enemies more than 55 m from every hero are not sent at all; ones near only us
                // are sent every 0.8 s.
                if (!watched && (mine - e.Pos).sqrMagnitude > 55f * 55f) continue;
                int code = e.NetCodeOf();
                bool busy = code == 2 || code == 3 || code == 5 || code == 6 || code == 7
                    || e.Velocity.sqrMagnitude > 0.05f || Time.time - e.lastHurtTime < 1f;
                float interval = watched ? (busy ? 0f : 0.4f) : 0.8f;
                // A changed action code, or going from busy to idle, is sent at once so watchers
                // see the state change without waiting.
                if (watched && code != e.netSentCode) interval = 0f;
                if (watched && e.netSentBusy && !busy) interval = 0f;
                if (now - e.netSentAt < interval) continue;
                int frame = LodeFrameCost(e);
                // The first enemy is always packed even if it alone exceeds the budget, so sending
                // can never stall.
                if (cost > 0 && cost + frame > DepthsPvpTrapLimit) { sendCursor = (sendCursor + i) % count; break; }
                cost += frame;
                e.netSentBusy = busy;
                PackEnemy(buf, e, code, now);
            }
            if (buf.Count > 0) Send(JsonUtility.ToJson(EnemyPacket(buf.ToArray(), Time.unscaledTime)));
        }

        /// <summary>Appends one enemy's snapshot record to the packet buffer.</summary>
        private static void PackEnemy(List<float> buf, Enemy e, int code, float now)
        {
            e.ObserveSharedLoot();
            e.netSentAt = now;
            e.netSentCode = code;
            Vector3 v = e.Velocity; // resolved once
            buf.Add(e.netId);
            buf.Add((int)e.kind);
            buf.Add(e.level);
            buf.Add(Mathf.Round(e.Pos.x * 100f) / 100f);
            buf.Add(Mathf.Round(e.Pos.z * 100f) / 100f);
            // Heading is whole degrees, 0 to 359, and the action code rides in tenths. Example:
            // 270 degrees with code 3 is sent as 270.3.
            float wh = Mathf.Round(e.transform.eulerAngles.y); if (wh >= 360f) wh = 0f;
            buf.Add(wh + code * 0.1f);
            buf.Add(Mathf.Ceil(e.hp));
            buf.Add(Mathf.Ceil(e.maxHp));
            // Bit 0 is elite and bit 1 corrupted; an elite's affix index plus one is shifted up by
            // 2.
            buf.Add((e.elite ? 1 : 0) | (e.corrupted ? 2 : 0) | (e.elite ? (e.AffixIndex + 1) << 2 : 0)
                | e.EarlyBalanceWireFlags
                | (RoomPv >= 5 && World.Map == MapId.LodestarReaches && e.IsLode && !e.puppet
                    && e.soulMode == SoulMode.None ? e.StanceFlags() : 0)
                | (ElyShared && e.IsEly && !e.puppet
                    && e.soulMode == SoulMode.None ? e.ElyStanceFlags() : 0));
            buf.Add((int)e.rareId);
            buf.Add(Mathf.Round(v.x * 10f) / 10f);
            buf.Add(Mathf.Round(v.z * 10f) / 10f);
        }

        private void AssignOwners(Player me)
        {
            ownT -= Time.unscaledDeltaTime;
            if (ownT > 0f) return;
            // Ownership is recounted every 0.5 s, only by the host.
            ownT = 0.5f;
            List<int> ids = new List<int>();
            List<string> owners = new List<string>();
            float now = Time.unscaledTime;
            foreach (Enemy e in Enemy.Active)
            {
                if (!e || e.netId == 0 || e.illusion || !DepthsSendAllowed25(e)) continue;
                if (e.dead)
                {
                    // When a dead puppet's owner has left and we predicted the kill, no
                    // confirmation will come, so the kill is shown locally.
                    if (e.puppet && !OwnerPresent(e.ownerId) && predicted.Remove(e.netId))
                        EnemyKilled(e.netId, false); // he fell here, no host will confirm: show it now
                    continue;
                }
                string owner = e.ownerId;
                bool operational = OwnerPresent(e.ownerId);
                if (!e.puppet && PendingLodeProp(e)) continue;
                if (RoomPv >= 5 && World.Map == MapId.LodestarReaches && e.IsLode)
                {
                    // A Reaches owner lock wins over routing.
                    string created = e.LodeOwnerLock;
                    if (LodeLockHolder(created))
                    {
                        if (created != owner && !(operational && e.NetAttacking))
                        { e.SetOwner(created); ids.Add(e.netId); owners.Add(created); }
                        continue;
                    }
                }
                if (e.puppet)
                {
                    // A puppet silent for 2.5 s, or 0.35 s when its owner is gone, is adopted by
                    // the host and is not handed back for 4 s.
                    bool stale = (e.NetAge > 2.5f) || (!operational && e.NetAge > 0.35f);
                    if (stale) { e.SetOwner(MyId); ids.Add(e.netId); owners.Add(MyId); noHandBack[e.netId] = now + 4f; NoteAdopted(e.netId, now); continue; }
                }
                // An attacking or freshly handed enemy stays with its owner.
                if (operational && (e.NetAttacking || now - e.ownSince < 3f)) continue;
                if (RoomPv >= 2 && operational && (e.puppet ? e.NetEngaged : e.Engaged)) continue;
                bool noBack = noHandBack.TryGetValue(e.netId, out float nh) && now < nh;
                // The nearest eligible hero within 45 m owns it; beyond that the host keeps it.
                string nearest = MyId; float best = (me.Pos - e.Pos).sqrMagnitude;
                if (!noBack) foreach (KeyValuePair<string, RemotePlayer> kv in Remotes)
                    if (kv.Value && !kv.Value.dead && !kv.Value.Silent && CanOwnEarlySource(e, kv.Key))
                    { float d = (kv.Value.Pos - e.Pos).sqrMagnitude; if (d < best) { best = d; nearest = kv.Key; } }
                // With no eligible hero within 45 m the host keeps the enemy, even if its current
                // owner is nearer.
                if (best > 45f * 45f) nearest = MyId;
                if (operational && owner != nearest)
                {
                    // The current owner keeps it while close, or while the challenger is not clearly nearer.
                    RemotePlayer ownerR = null;
                    bool ownerFit = owner == MyId ? !me.dead
                        : Remotes.TryGetValue(owner, out ownerR) && ownerR && !ownerR.dead && !ownerR.Silent;
                    float keepR = ((owner == MyId ? me.Pos : (ownerR ? ownerR.Pos : e.Pos)) - e.Pos).magnitude;
                    float nearR = Mathf.Sqrt(best);
                    // Hysteresis: a fit owner within 55 m keeps the enemy when within 12 m, or
                    // unless the challenger is nearer than 60% of its distance minus 2 m. Example:
                    // owner at 30 m keeps it against a challenger at 17 m (limit 16 m).
                    if (ownerFit && CanOwnEarlySource(e, owner) && keepR < 55f && (keepR < 12f || nearR > keepR * 0.6f - 2f))
                        nearest = owner;
                }
                if (nearest != owner) { ids.Add(e.netId); owners.Add(nearest); e.SetOwner(nearest); }
            }
            if (ids.Count > 0) Send(JsonUtility.ToJson(OwnershipPacket25(ids.ToArray(), owners.ToArray())));
        }

        /// <summary>Between host tallies: hand each engaged enemy we own to the hero its aggro picks.</summary>
        private void HandAggro(Player me)
        {
            aggroT -= Time.unscaledDeltaTime;
            if (aggroT > 0f) return;
            aggroT = 0.25f;
            // While holding, no one is truly there, so we keep our enemies.
            if (Holding) return; // no one is truly there — the enemy stays put and waits
            float now = Time.unscaledTime;
            TakeBackUnheard(now);
            if (Remotes.Count == 0) return; // nobody to hand to
            List<int> ids = null; List<string> owners = null; // lazy: the tick usually finds nothing
            bool myTarget = me && !me.dead && !World.InSafeZone(me.Pos) && !Boons.Choosing;
            foreach (Enemy e in Enemy.Active)
            {
                if (!e || e.puppet || e.dead || e.netId == 0 || e.illusion || e.isProp || !DepthsSendAllowed25(e) || PendingLodeProp(e)) continue;
                // A Reaches owner lock wins over aggro.
                if (RoomPv >= 5 && World.Map == MapId.LodestarReaches && e.IsLode)
                {
                    string created = e.LodeOwnerLock;
                    if (LodeLockHolder(created))
                    {
                        if (created != MyId && !e.NetAttacking)
                        { (ids ?? (ids = new List<int>())).Add(e.netId); (owners ?? (owners = new List<string>())).Add(created); }
                        continue;
                    }
                }
                // This flag is true when our hero can still be targeted, so a nearly dead enemy
                // (10% hp or less) is not handed away from us.
                bool stealth = myTarget && !Player.Stealthed && (!Player.Hidden || !((me.Pos - e.Pos).sqrMagnitude > 12.25f));
                if (e.NetAttacking || now - e.ownSince < 2.5f) continue;
                if (!e.Engaged
                    || (stealth && e.hp <= e.maxHp * 0.1f)
                    || (noHandBack.TryGetValue(e.netId, out float nh) && now < nh)) continue;
                string pick = e.AggroPick(me);
                if (pick == null || pick == MyId || !Remotes.ContainsKey(pick) || !CanOwnEarlySource(e, pick)
                    || (myTarget && pick == e.gaveBy && now < e.noGiveBackUntil)
                    ) continue;
                (ids ?? (ids = new List<int>())).Add(e.netId);
                (owners ?? (owners = new List<string>())).Add(pick);
                // At most 40 hand-offs go in one packet; the rest wait for a later tick.
                if (ids.Count >= 40) break; // bounded per packet
            }
            if (ids == null) return;
            Send(JsonUtility.ToJson(OwnershipPacket25(ids.ToArray(), owners.ToArray())));
            for (int i = 0; i < ids.Count; i++)
                if (Enemy.ByNet.TryGetValue(ids[i], out Enemy e) && e) { e.SetOwner(owners[i]); handedAt[ids[i]] = now; }
        }

        /// <summary>Take back handed-off enemies that have not been heard from since the hand-off.</summary>
        private void TakeBackUnheard(float now)
        {
            if (handedAt.Count == 0) return;
            // Example: 500 ms ping gives 2 x 0.5 + 0.3 = 1.3 s, raised to the 1.4 s minimum; the
            // clamp keeps it between 1.4 and 4 s.
            float grace = Mathf.Clamp(2f * Ping / 1000f + 0.3f, 1.4f, 4f);
            List<int> purge = null;
            foreach (KeyValuePair<int, float> kv in handedAt)
            {
                if (now - kv.Value < grace + 0.1f) continue;
                (purge ?? (purge = new List<int>())).Add(kv.Key);
                // The enemy is only taken back if this hand-off is still the latest one, the new
                // owner is still present and has not updated it within the grace time.
                if (Enemy.ByNet.TryGetValue(kv.Key, out Enemy e) && e && !e.dead && e.puppet
                    && Mathf.Abs(e.ownSince - kv.Value) <= 0.001f // no newer hand-off since ours
                    && !(e.NetAge < grace) && OwnerPresent(e.ownerId)) e.SetOwner(MyId);
            }
            if (purge != null) foreach (int n in purge) handedAt.Remove(n);
        }

        /// <summary>True for us or a hero still in the room.</summary>
        private static bool OwnerPresent(string id) => !string.IsNullOrEmpty(id) && (id == MyId || Remotes.ContainsKey(id));

        /// <summary>Drop our own netId'd enemies, keeping those we are fighting up close.</summary>
        private void PurgeLocalMonsters()
        {
            int n = 0, kept = 0;
            Player me = Player.I;
            foreach (Enemy e in Enemy.Active.ToArray())
                if (e && !e.puppet && e.netId != 0)
                {
                    // Keep the one still on our hands.
                    if (me && !me.dead && e.Engaged && !e.dead && (e.Pos - me.Pos).sqrMagnitude < 28f * 28f) { e.ownerId = MyId; kept++; continue; }
                    Destroy(e.gameObject); n++;
                }
        }

        // ---------- playtest trace (calls compiled out unless DRARIRA_QA is defined) ----------
        [System.Diagnostics.Conditional("DRARIRA_QA")]
        public static void QaEvent(string what)
        {
            long ms = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            Debug.Log("QANETEV|" + ms + "|" + (MyId ?? "-") + "|" + what);
        }

        private void DropUnseenCamps()
        {
            List<Vector3> heroes = HeroPositions();
            int n = 0;
            foreach (Enemy e in Enemy.Active.ToArray())
                // Idle, non-rare enemies of ours that no hero is within 55 m of.
                if (e && !e.puppet && !e.dead && e.netId != 0 && !e.illusion && !e.Engaged && (int)e.rareId == 0)
                {
                    bool seen = false;
                    foreach (Vector3 h in heroes) if ((h - e.Pos).sqrMagnitude < 55f * 55f) { seen = true; break; }
                    if (!seen) { Destroy(e.gameObject); n++; }
                }
        }

        private void DropPuppets()
        {
            foreach (Enemy e in Enemy.Active.ToArray())
                if (e && e.puppet) Destroy(e.gameObject);
        }

        // ---------- sending ----------
        public static void HitEnemy(int eid, string owner, Hit h)
        {
            if (!I) return;
            Vector3 dir = new Vector3(h.dir.x, 0f, h.dir.z);
            if (dir.sqrMagnitude > 1e-4f) dir.Normalize();
            var hit = new SHit { to = owner, eid = eid, dg = DepthsBinding25(eid), d = h.amount, cr = h.crit ? 1 : 0, el = (int)h.element, dot = h.isDot ? 1 : 0,
                                 dx = Mathf.Round(dir.x * 100f) / 100f, dz = Mathf.Round(dir.z * 100f) / 100f,
                                 kn = h.knock, stn = h.stun, rot = h.root, slw = h.slow, sld = h.slowDur, bdp = h.burnDps, bdu = h.burnDur,
                                 ldp = h.bleedDps, ldu = h.bleedDur };
            if (h.isDot && (Connected || Holding))
            {
                // DoT ticks merge per enemy until the next flush: summed damage, the latest element
                // and direction, and the strongest of each effect.
                if (!I.dots.TryGetValue(eid, out SHit held)) { I.dots[eid] = hit; return; }
                held.to = owner; held.d += hit.d; held.el = hit.el; held.dx = hit.dx; held.dz = hit.dz; held.cr |= hit.cr;
                held.kn = Mathf.Max(held.kn, hit.kn); held.stn = Mathf.Max(held.stn, hit.stn); held.rot = Mathf.Max(held.rot, hit.rot);
                held.slw = Mathf.Max(held.slw, hit.slw); held.sld = Mathf.Max(held.sld, hit.sld);
                held.bdp = Mathf.Max(held.bdp, hit.bdp); held.bdu = Mathf.Max(held.bdu, hit.bdu);
                held.ldp = Mathf.Max(held.ldp, hit.ldp); held.ldu = Mathf.Max(held.ldu, hit.ldu);
                return;
            }
            string m = JsonUtility.ToJson(hit);
            // While holding, at most 64 direct hits are kept and DoT ticks are dropped.
            if (Holding) { if (!h.isDot && I.heldHits.Count < 64) I.heldHits.Add(m); }
            else if (Connected) I.Send(m);
        }

        /// <summary>Fold the pooled DoT lifts into one hit per enemy and send them.</summary>
        private void FlushDots()
        {
            if (dots.Count == 0) return;
            // Pooled DoT waits out the hold and then goes out every 0.1 s as one hit per enemy.
            if (Holding) return; // pooled until the room is back
            dotT -= Time.unscaledDeltaTime;
            if (dotT > 0f) return;
            dotT = 0.1f;
            foreach (SHit hit in dots.Values)
            {
                string m = JsonUtility.ToJson(hit);
                if (Holding) { if (heldHits.Count < 64) heldHits.Add(m); }
                else Send(m);
            }
            dots.Clear();
        }

        /// <summary>Enemy died HERE: mark it dead now and remember the prediction.</summary>
        public static void PredictKill(int eid) { if (I) { I.MarkDead(eid); I.predicted[eid] = Time.unscaledTime; } }

        private void MarkDead(int eid, float hold = 5f)
        {
            float now = Time.unscaledTime;
            // Expired dead marks are pruned only once the table passes 1024 entries.
            if (deadIds.Count > 1024)
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, float> kv in deadIds) if (now - kv.Value >= DeadIdLife) stale.Add(kv.Key);
                foreach (int i in stale) deadIds.Remove(i);
            }
            // A second mark never shortens an existing hold; it only extends it.
            deadIds[eid] = deadIds.TryGetValue(eid, out float at) ? Mathf.Max(at, now + hold) : now + hold;
        }

        /// <summary>One credit per enemy within 120 s; older entries age out so the ledger stays bounded.</summary>
        public static bool FirstCredit(int eid)
        {
            float now = Time.unscaledTime;
            if (credited.TryGetValue(eid, out float at) && now - at < 120f) return false;
            // Pruning runs only past 512 entries, so entries older than 120 s can linger below
            // that size.
            if (credited.Count > 512)
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, float> kv in credited) if (now - kv.Value >= 120f) stale.Add(kv.Key);
                foreach (int i in stale) credited.Remove(i);
            }
            credited[eid] = now;
            return true;
        }

        public static bool IsRemoteHand(Unit u) => hand && u == hand;
    }
}
