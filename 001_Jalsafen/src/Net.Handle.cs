/*
 * Turns each raw JSON line from the room host into game-state changes. It parses the line into a
 * message class picked by the current room map and records when the host was last heard. While a
 * reconnect drain is in progress it drops momentary events, then dispatches on the type tag `t`.
 * The cases cover room lifecycle (welcome "w", host "h", join "j", leave "l"), chat and history,
 * remote hero state, and enemy snapshots with ownership arbitration. They also cover kills and
 * hits, wild pets, rifts, world events and the shared boss fight. The cases share the `Remotes`
 * and `unplaced` player maps, the `deadIds`, `predicted`, `pendingOwn`, `reassertAt` and
 * `adoptedAt` timing tables, and the `freshJoin` and `rejoining` flags. The flags link "w" to the
 * "h" that follows it: "w" sets `MyId` and `freshJoin`, and "h" consumes `freshJoin`.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Net : MonoBehaviour
    {
        // ---------------------------------------------------------- wire

        void Handle(string raw)
        {
            lastHeardTicks = DateTime.UtcNow.Ticks; // any traffic from the host is proof of life
            // `m` starts as null, so a line that throws during parsing leaves it null and is
            // dropped by the check below.
            Msg m = null;
            try
            { m = roomMap == MapId.LodestarReaches ? JsonUtility.FromJson<LodeMsg>(raw)
                : roomMap == MapId.Elysium ? JsonUtility.FromJson<ElyMsg>(raw)
                : JsonUtility.FromJson<Msg>(raw); }
            catch { }
            // Lines that fail to parse or carry no type tag are ignored without any error; nothing
            // after this point runs for them.
            if (m == null || string.IsNullOrEmpty(m.t)) return;
            // the reconnect drain must not replay momentary events
            if (staleDrain && Momentary(m.t)) return;
            // Each case reads only the fields of `m` it needs. An unrecognised tag matches no case
            // and has no effect beyond the proof-of-life stamp already taken.
            switch (m.t)
            {
                // These five depths tags go to one handler with the raw JSON rather than `m`, so
                // that handler parses its own message shape.
                case "dc":
                case "dq":
                case "dz":
                case "dx":
                case "dt": DepthsMessageReceived25(raw); break;
                // The depths PvP tags are also re-parsed from the raw line by their own receiver.
                case "pvs": case "pvd": case "pvx":
                case "pvg": case "pgr": ReceiveDepthsPvp(raw); break;
                case "pk":
                    // PK flags are applied only when the message version `v` is 1, the current
                    // room passes `DepthsPvpRoomCurrent`, the id passes `IsLowerHex(m.id, 8)`, and
                    // a live remote exists for that id.
                    if (m.v == 1 && DepthsPvpRoomCurrent() &&
                        IsLowerHex(m.id, 8) && Remotes.TryGetValue(m.id, out var pkd) && pkd)
                        pkd.SetDepthsPkFlags(m.pvp, m.pva, m.pve);
                    break;
                // Activity and shared-loot messages are handed over as raw JSON for their own
                // parsing.
                case "av": ActivityMessage(raw); break;
                case "sl": SharedLootMessage(raw); break;
                case "err":
                    // The host's error text is passed straight to the shared-room rejection path.
                    SharedRoomRejected(m.error);
                    break;
                case "hist":
                    // An empty or missing history list leaves the chat untouched.
                    if (m.h == null || m.h.Length == 0)
                        break;
                    // history lines arrive marked as old (greyed)
                    float histNow = Time.unscaledTime;
                    // Each usable history entry has its name cleaned to at most 64 and its text to
                    // at most 120 by `ChatText09.Clean`. It is stamped 600 seconds before now and
                    // marked old.
                    List<ChatLine> histLines = new List<ChatLine>();
                    foreach (HistLine h in m.h)
                        if (h != null && !string.IsNullOrEmpty(h.m))
                            histLines.Add(new ChatLine { name = ChatText09.Clean(h.n, 64),
                                text = ChatText09.Clean(h.m, 120),
                                t = histNow - 600f, old = true });
                    // If every entry was null or had empty text, nothing is built, and the old
                    // history block stays in place.
                    if (histLines.Count == 0) break;
                    // Dropping earlier old lines first means a second "hist" replaces the previous
                    // history block instead of stacking another copy.
                    Chat.RemoveAll(c => c.old);
                    // The separator line is added last, so after insertion it sits between the
                    // history and the live chat.
                    histLines.Add(new ChatLine { name = null, text = "- earlier in this realm, above -",
                        t = histNow - 600f, system = true, old = true });
                    // The block goes in at index `Count - 1`, so the newest existing line stays
                    // last. For example, with 5 lines it is inserted at index 4, and with an empty
                    // chat `Max` gives 0. The following trim then removes lines from the front
                    // until the chat is back to `ChatKeep`, which can cut into the oldest history
                    // first.
                    Chat.InsertRange(Mathf.Max(0, Chat.Count - 1), histLines);
                    while (Chat.Count > ChatKeep) Chat.RemoveAt(0);
                    break;
                case "kick":
                    // The name field `n` is passed as the seat to give up, with `false` as the
                    // second argument.
                    Online.LoseSeat(m.n, false);
                    break;
                case "metrics_ack":
                    // The acknowledged id list goes to telemetry, which decides what to release.
                    Telemetry.Acknowledge(m.ids);
                    break;
                case "ev":   // the room's shared world event, aged by the host's clock
                    // Shared events for a map other than the one currently loaded are ignored.
                    if (m.a != (int)World.Map)
                        break;
                    // `ago` arrives in milliseconds and becomes a start offset in seconds. It is
                    // clamped to 0..32 on Lodestar Reaches with `RoomPv` 5 or more, to 0..52 in a
                    // shared Elysium room, and is 0 otherwise. For example, `ago` 40000 gives 40s,
                    // clamped to 32 on Lodestar.
                    WorldEvents.StartShared(m.sd, World.Map == MapId.LodestarReaches
                        && RoomPv >= 5 ? Mathf.Clamp(m.ago / 1000f, 0f, 32f)
                        : ElyShared ? Mathf.Clamp(m.ago / 1000f, 0f, 52f) : 0f);
                    break;
                case "h":
                    // The previous host is kept so `HostDepths25` can compare it with the new one
                    // at the end of this case.
                    string previousHost = HostId;
                    // A null host id is stored as an empty string.
                    HostId = m.id ?? "";
                    if (!IsHost && freshJoin)
                    {   // we just moved rooms: anything we were hosting here is gone with the world
                        // The purge runs only while `freshJoin` is still set from the last
                        // welcome, so it happens once per move and only for non-hosts.
                        PurgeLocalMonsters();
                        Rift.DropLocal();
                    }
                    // Both a first join and a reconnect reset the send timers so the next update
                    // sends our state at once.
                    if (freshJoin || rejoining)
                    {
                        sendT = 0; idleT = 0; lastSentPos = Vector3.one * 9999f; // force a first packet
                    }
                    // `freshJoin` is consumed here, so a later "h" for the same room (a host
                    // change) does not purge local monsters again.
                    freshJoin = false;
                    if (rejoining)
                    {
                        // Every pending kill prediction is restamped to now, restarting the
                        // 1.2-second window the "e" case uses to keep our own kills winning over
                        // older snapshots.
                        float now = Time.unscaledTime;
                        foreach (int key in new List<int>(predicted.Keys)) predicted[key] = now;
                        // Hits held during the outage are replayed. Those that
                        // `HoldDepthsMessage25` wants kept stay queued, and the rest are sent. A
                        // held kill packet (text starting with the "k" tag) is reported through
                        // `ReportBeforeKill` before it is sent.
                        List<string> keptHits = new List<string>();
                        foreach (string hit in heldHits)
                        { if (HoldDepthsMessage25(hit)) keptHits.Add(hit); else { if (hit.StartsWith("{\"t\":\"k\"")) ReportBeforeKill(hit); Send(hit); } }
                        // The held list is rebuilt from only the kept entries, so each replayed
                        // hit is sent once.
                        heldHits.Clear(); heldHits.AddRange(keptHits);
                        if (!IsHost)
                        {
                            // Only non-hosts drop camps they have not seen confirmed; a host keeps
                            // its own.
                            DropUnseenCamps();
                        }
                        // Give the new host 4s to assert ownership before we touch anything
                        sweepAt = now + 4f;
                    }
                    // Both reconnect flags end here, once the host is known; the momentary-event
                    // filter at the top depends on the drain state.
                    rejoining = false;
                    staleRejoin = false;               // the history drain is over
                    // Rift state is told the room has settled only after host and flags are
                    // updated.
                    Rift.OnRoomSettled();
                    // Depths hosting gets both the old and the new host id, plus the depths field
                    // `dc` from the message.
                    HostDepths25(previousHost, m.dc);
                    if (IsHost) ownT = 0f;   // host broadcasts ownership immediately
                    break;
                // An enemy snapshot. `m.e` is a flat float array of 12-value rows. In each row,
                // index 0 is the net id, 1 the kind, 3 and 4 the x and z position, and 5 to 7 go
                // to `NetState`. Index 8 is a packed integer, 9 is the rare id, and 10 and 11 form
                // the second vector given to `NetState`.
                case "e":
                    if (m.e == null) break;
                    float ts = -1f;    // the moment snapshot i was true, in OUR clock
                    float tsSpread = 0.12f;
                    // When the sender stamped the message, `SenderTime` maps its clock to ours and
                    // returns a spread. Otherwise `ts` stays -1 and the spread keeps its 0.12
                    // default.
                    if (m.ts > 0) ts = SenderTime(m.id, m.ts, 0.08f, 0, out tsSpread);
                    // These lists are created only when needed and stay null if nothing changes,
                    // so no ownership packet is sent. `reown` pairs with `reownDeclared`, and
                    // `reownIds` pairs with `reownOwners`, index by index.
                    List<int> reown = null;
                    List<int> reownIds = null;
                    List<string> reownOwners = null;
                    List<string> reownDeclared = null;
                    // The `i + 11 < Length` test admits only complete rows. For example, a
                    // 30-value array yields rows at 0 and 12, and the trailing 6 values are
                    // ignored.
                    for (int i = 0; i + 11 < m.e.Length; i += 12)
                    {
                        int id = (int)m.e[i];
                        // Rows whose depths binding is not current for this id are skipped
                        // entirely, including spawning.
                        if (!DepthsBindingCurrent25(m.dg, id)) continue;
                        // a monster we already know is dead stays dead — snapshots that were
                        // queued before the kill cannot resurrect it
                        if (deadIds.TryGetValue(id, out float snapDead))
                        {
                            // `deadIds` maps an id to a local time before which snapshots may not
                            // revive it. A pending prediction replaces that test with a 1.2s
                            // window. For example, with a prediction stamped at 10.0, a snapshot
                            // at 10.5 is skipped, while one at 11.3 drops the prediction and
                            // continues.
                            float now = Time.unscaledTime;
                            // our own kill in flight still wins over a host snapshot queued before it
                            if (predicted.TryGetValue(id, out float sinceKill))
                            { if (now - sinceKill < 1.2f) continue; predicted.Remove(id); }
                            else if (now < snapDead) continue;
                            // Once past the hold, the dead mark is cleared and a still-dead local
                            // corpse is revived so the snapshot can drive it.
                            deadIds.Remove(id);
                            if (Enemy.ByNet.TryGetValue(id, out var corpse) && corpse && corpse.dead)
                                corpse.NetUnkill();
                        }
                        // Snapshots carry ground position only; y is fixed at 0.
                        Vector3 sp = new Vector3(m.e[i + 3], 0f, m.e[i + 4]);
                        // No live replica exists for this id, so a puppet is spawned from the row.
                        if (!Enemy.ByNet.TryGetValue(id, out var em) || !em)
                        {
                            // The packed value at index 8 is read bit by bit. Bits 0 and 1 are two
                            // flags. Bits 2 to 7 minus 1 give another spawn argument. The bit with
                            // value 4194304 chooses 3 over 2 for the final argument, and bits 8 to
                            // 19 carry the stance read below.
                            int naturalWire = (int)m.e[i + 8];
                            int naturalVersion = Enemy.NaturalVersionFromWire(naturalWire);
                            em = Enemy.SpawnPuppet(id, (EnemyKind)(int)m.e[i + 1], sp,
                                (int)m.e[i + 2], (naturalWire & 1) != 0, (naturalWire & 2) != 0,
                                (RareId)(int)m.e[i + 9], m.id,
                                ((naturalWire >> 2) & 63) - 1, Mathf.Floor(m.e[i + 5]),
                                naturalVersion > 0, naturalVersion,
                                (naturalWire & 4194304) != 0 ? 3 : 2);
                            // The legacy mark is set only with depths capability, when the
                            // position is inside the dungeon and the row has no depths binding.
                            em.depthsLegacy25 = depthsCapability25 && WorldGen.InDungeon(sp) &&
                                !DepthsRowHasBinding25(m.dg, id);
                            // Stance is applied at spawn only for Lodestar monsters in a room with
                            // `RoomPv` 5 or more, or for Elysium monsters in a shared Elysium
                            // room.
                            if (RoomPv >= 5 && World.Map == MapId.LodestarReaches && em.IsLode)
                                em.NetStance((naturalWire >> 8) & 0xFFF);
                            if (ElyShared && em.IsEly)
                                em.ElyNetStance((naturalWire >> 8) & 0xFFF);
                            // An "own" message naming us arrived before this replica existed and
                            // left a stamp in `pendingOwn`. Older stamps are simply discarded.
                            if (pendingOwn.TryGetValue(id, out float pinAt))
                            {    // a hit's okid landed before this snapshot did
                                pendingOwn.Remove(id);
                                // The early claim is honoured only within 5 seconds of the stamp.
                                if (Time.unscaledTime - pinAt < 5f)
                                {
                                    Vector3 zero = Vector3.zero;
                                    // State is applied with zero velocity and time -1, and Lode
                                    // states are applied for this id alone, with the age since
                                    // `ts` or 0. All this happens before we take ownership.
                                    em.NetState(sp, zero, m.e[i + 5], m.e[i + 6], m.e[i + 7], -1f, 0.12f);
                                    ApplyLodeStates(LodeRowsOf(m), m.id,
                                        ts > 0f ? Mathf.Max(0f, Time.unscaledTime - ts) : 0f, id);
                                    // Ownership is taken after the state is set, so the monster
                                    // starts from the snapshot's position.
                                    em.SetOwner(MyId);
                                }
                            }
                        }
                        else if (!em.puppet)
                        {
                            // we think this one is ours: another sender's snapshot does not take it
                            if (m.id != MyId && em.ownerId == MyId)
                            {
                                // We hold the claim and the sender disagrees. A host whose claim
                                // is older than `ElyRootMax` queues a reassertion naming itself.
                                // In every case the snapshot is skipped for this row.
                                if (IsHost && Time.unscaledTime - em.ownSince > ElyRootMax)
                                {
                                    (reown ??= new List<int>()).Add(id);
                                    (reownDeclared ??= new List<string>()).Add(MyId);
                                }
                                continue;
                            }
                        }
                        else if (em.ownerId != m.id)
                        {   // the snapshot comes from someone other than the owner we know
                            // The known owner still counts if it is present and its replica was
                            // updated within the last 0.8 seconds. A host may reassert that
                            // owner's claim after `ElyRootMax`.
                            if (OwnerPresent(em.ownerId) && em.NetAge < 0.8f)
                            { // the known owner is present and still sending
                                if (IsHost && Time.unscaledTime - em.ownSince > ElyRootMax)
                                {
                                    (reown ??= new List<int>()).Add(id);
                                    (reownDeclared ??= new List<string>()).Add(em.ownerId);
                                }
                                continue;
                            }
                            // Otherwise the sender becomes the owner, and a host records the
                            // change so the room hears it in one packet after the loop.
                            em.SetOwner(m.id);
                            if (IsHost)
                            { // tell the room who owns it now
                                (reownIds ??= new List<int>()).Add(id);
                                (reownOwners ??= new List<string>()).Add(m.id);
                            }
                        }
                        // Every puppet row, including one just spawned above if the spawn returned
                        // a puppet, has its reward version, early balance and stance refreshed
                        // before its motion state is applied.
                        if (em.puppet)
                        { em.SetRewardSourceVersion(((int)m.e[i + 8] & 4194304) != 0 ? 3
                            : 2);
                            int wireNaturalVersion = Enemy.NaturalVersionFromWire(
                                (int)m.e[i + 8]);
                            em.SetEarlyNaturalBalance(
                                wireNaturalVersion > 0, wireNaturalVersion);
                            if (RoomPv >= 5 && World.Map == MapId.LodestarReaches && em.IsLode)
                                em.NetStance(((int)m.e[i + 8] >> 8) & 0xFFF);
                            if (ElyShared && em.IsEly)
                                em.ElyNetStance(((int)m.e[i + 8] >> 8) & 0xFFF);
                            // Motion state is applied with the mapped sender time and spread, so
                            // it can account for the snapshot's age.
                            em.NetState(sp, new Vector3(m.e[i + 10], 0f, m.e[i + 11]), m.e[i + 5], m.e[i + 6],
                                m.e[i + 7], ts, tsSpread);
                            // Links are resolved after `NetState` so they see the updated
                            // position.
                            if (RoomPv >= 5 && World.Map == MapId.LodestarReaches && em.IsLode)
                                em.LodeResolveLinks();
                            // Each Lodestar monolith row feeds the shared objective tracker.
                            if (World.Map == MapId.LodestarReaches && em.kind == EnemyKind.LodeMonolith)
                                WorldEvents.LodeObserveObjective(em);
                        }
                    }
                    // Lode states from the whole message are applied once after the loop, aged by
                    // the time since `ts` (0 when unstamped). The 0 filter stands in contrast to
                    // the single-id call above.
                    ApplyLodeStates(LodeRowsOf(m), m.id,
                        ts > 0f ? Mathf.Max(0f, Time.unscaledTime - ts) : 0f, 0);
                    if (reown != null)
                    {   // reassert held claims, at most once a second per monster
                        float when = Time.unscaledTime;
                        List<int> liveReown = new List<int>();
                        List<string> liveReownIds = new List<string>();
                        // `reassertAt` throttles per monster. For example, a claim reasserted at
                        // 20.0 is skipped for a snapshot at 20.6 and resent at 21.0 or later.
                        for (int ri = 0; ri < reown.Count; ri++)
                            if (!reassertAt.TryGetValue(reown[ri], out float at) || when - at >= 1f)
                            { reassertAt[reown[ri]] = when; liveReown.Add(reown[ri]);
                              liveReownIds.Add(reownDeclared[ri]); }
                        // All claims that passed the throttle go out together in one ownership
                        // packet.
                        if (liveReown.Count > 0)
                            Send(JsonUtility.ToJson(OwnershipPacket25(liveReown.ToArray(),
                                liveReownIds.ToArray())));
                    }
                    if (reownIds != null)   // one packet for all changed owners
                        Send(JsonUtility.ToJson(OwnershipPacket25(reownIds.ToArray(), reownOwners.ToArray())));
                    break;
                case "k":
                    // A kill is dropped unless both the depths binding and the depths version are
                    // current for this id.
                    if (!DepthsBindingCurrent25(m.dg, m.eid)) break;
                    if (!DepthsVersionCurrent25(m.dg, m.dv, m.eid)) break;
                    // Depths death bookkeeping runs before any local enemy is touched.
                    DepthsDeath25(m);
                    // When `FinishDepthsZero25` reports true, handling stops here. The warden exit
                    // is opened only if `dw` is 1.
                    if (FinishDepthsZero25(m.eid)) { if (m.dw == 1) WorldGen.OpenWardenExit(); break; }
                    Enemy.ByNet.TryGetValue(m.eid, out var killed);
                    // The warden mark needs depths capability and a live local replica.
                    if (m.dw == 1 && depthsCapability25 && killed) killed.DepthsWarden25 = true;
                    // The objective is ended only for a live monolith. The second argument is true
                    // unless `tb` is 1.
                    if (World.Map == MapId.LodestarReaches && killed && !killed.dead &&
                        killed.kind == EnemyKind.LodeMonolith)
                        WorldEvents.LodeObjectiveEnded(killed, m.tb != 1);
                    // a monster we adopted only recently goes back to the one who reported the kill
                    if (killed && !killed.puppet && !killed.dead && killed.ownerId == MyId
                        && m.id != MyId && adoptedAt.TryGetValue(m.eid, out float actAt)
                        && Time.unscaledTime - actAt < 12f)
                    {
                        // Adoption within the last 12 seconds is undone, and ownership is handed
                        // to the reporter of the kill.
                        adoptedAt.Remove(m.eid);
                        killed.SetOwner(m.id);
                    }
                    // The death hold is `RoomDeathHold` when the reporter owned our puppet, and 5
                    // seconds otherwise.
                    MarkDead(m.eid, killed && killed.puppet && killed.ownerId == m.id ? RoomDeathHold : 5f);
                    predicted.Remove(m.eid);   // our own kill landed — clear the suppression
                    // Only live puppets are animated here. `tb` 1 is shown as a retreat and
                    // revived rather than killed.
                    if (killed && killed.puppet && !killed.dead)
                    {
                        if (m.tb == 1)
                        {   // this one had fled to a rift: "retreated", no corpse, no loot
                            if (killed.rareId == RareId.Vagrant) killed.GoblinVanished();
                            else Fx.Burst(killed.Pos + Vector3.up, Art.Hex("ffb040"), 14, 5f, 0.12f, 0.5f, 0.6f);
                            killed.NetUnkill();
                        }
                        else killed.NetKill();
                    }
                    // The warden exit opens here as well when the kill was not finished by the
                    // depths-zero path above.
                    if (m.dw == 1 && depthsCapability25) WorldGen.OpenWardenExit();
                    break;
                case "own":
                    // `ea` and `ids` are paired by index; extra entries in the longer array are
                    // ignored.
                    if (m.ea == null || m.ids == null) break;
                    for (int i = 0; i < m.ea.Length && i < m.ids.Length; i++)
                        if (DepthsBindingCurrent25(m.dg, m.ea[i]) &&
                            DepthsVersionCurrent25(m.dg, m.dv, m.ea[i]))
                        {
                            if (Enemy.ByNet.TryGetValue(m.ea[i], out var owned) && owned)
                            {
                                if (owned.dead)
                                {
                                    // A dead monster handed to us with a pending prediction
                                    // confirms our kill. `Remove` returns true only once, so
                                    // `EnemyKilled` runs at most once per prediction.
                                    if (m.ids[i] == MyId && predicted.Remove(m.ea[i]))
                                        EnemyKilled(m.ea[i], false);
                                }
                                else
                                    owned.SetOwner(m.ids[i]);
                            }
                            else if (m.ids[i] == MyId)
                            {   // it is ours, and our replica has not decoded yet
                                // Above 256 entries, stamps older than 5 seconds are pruned. Newer
                                // ones are kept even if that leaves more than 256.
                                if (pendingOwn.Count > 256)
                                {   // a handoff to an id we never reach must not linger forever
                                    List<int> stale = new List<int>();
                                    foreach (var kv in pendingOwn)
                                        if (Time.unscaledTime - kv.Value > 5f) stale.Add(kv.Key);
                                    foreach (int k in stale) pendingOwn.Remove(k);
                                }
                                // The stamp is read back when the replica spawns in an "e"
                                // snapshot.
                                pendingOwn[m.ea[i]] = Time.unscaledTime;
                            }
                        }
                    break;
                case "hit":
                    // A positive `lc` marks a Lodestar counter, handled on its own path before any
                    // binding check.
                    if (m.lc > 0) { ReceiveLodeCounter(m); break; }
                    if (!DepthsBindingCurrent25(m.dg, m.eid)) break;
                    // A host adopts a live puppet whose owner is gone. It takes ownership and
                    // blocks a hand-back for 4 seconds. It records the adoption time that the "k"
                    // case checks, and announces the new owner.
                    if (Enemy.ByNet.TryGetValue(m.eid, out var target) && target && target.puppet && !target.dead
                        && IsHost && !OwnerPresent(target.ownerId))
                    {   // its owner is gone: the host takes it over
                        target.SetOwner(MyId);
                        noHandBack[target.netId] = Time.unscaledTime + 4f;
                        NoteAdopted(target.netId, Time.unscaledTime);
                        Send(JsonUtility.ToJson(OwnershipPacket25(new int[] { target.netId }, new string[] { MyId })));
                    }
                    // The hit is applied locally only to a live monster we simulate ourselves (not
                    // a puppet).
                    if (Enemy.ByNet.TryGetValue(m.eid, out target) && target && !target.puppet && !target.dead)
                    {
                        // With a usable direction, the hit source is placed 2 units behind the
                        // target along it. Otherwise the target's facing is used.
                        Vector3 hitDir = new Vector3(m.dx, 0f, m.dz);
                        Vector3 hitSrc = target.Pos - (hitDir.sqrMagnitude > 0.0001f ? hitDir.normalized
                            : target.transform.forward) * 2f;
                        // A known live sender's actual position overrides the estimated source.
                        if (m.from != null && Remotes.TryGetValue(m.from, out var hsrc) && hsrc)
                            hitSrc = hsrc.Pos;
                        // When no direction was sent, it is rebuilt on the ground plane from the
                        // source toward the target.
                        if (hitDir.sqrMagnitude < 0.0001f)
                        { hitDir = target.Pos - hitSrc; hitDir.y = 0f; }
                        // Rare monsters cap one remote hit at 34% of max HP. For example, 500
                        // damage against 1000 max HP becomes 340.
                        float hitAmount = target.rareId != 0 ? Mathf.Min(m.d, target.maxHp * 0.34f) : m.d;
                        // `HandFrom` names the sender for the length of `Damage` only. The
                        // `finally` clears it even if `Damage` throws.
                        HandFrom = m.from;
                        try
                        {
                            // Incoming effects are bounded before use: stun and root to 0..4, slow
                            // to 0..1, slow duration to 0..6, and burn and bleed durations to
                            // 0..8. Damage-over-time rates cannot go negative.
                            target.Damage(new Hit
                            {
                                amount = hitAmount, crit = m.cr == 1, element = (Element)m.el, sfx = "",
                                source = Hand(hitSrc), activitySource = m.from, dir = hitDir, isDot = m.dot == 1,
                                knock = Mathf.Clamp(m.kn, 0f, RoomDeathHold), stun = Mathf.Clamp(m.stn, 0f, 4f),
                                root = Mathf.Clamp(m.rot, 0f, 4f), slow = Mathf.Clamp01(m.slw),
                                slowDur = Mathf.Clamp(m.sld, 0f, 6f),
                                burnDps = Mathf.Max(0f, m.bdp), burnDur = Mathf.Clamp(m.bdu, 0f, 8f),
                                bleedDps = Mathf.Max(0f, m.ldp), bleedDur = Mathf.Clamp(m.ldu, 0f, 8f)});
                        }
                        finally { HandFrom = null; }
                        break;
                    }
                    // someone else owns it: pass the hit on to its owner
                    if (target && target.puppet && !target.dead && target.ownerId != MyId
                        && target.ownerId != m.from && OwnerPresent(target.ownerId))
                        HitEnemy(target.netId, target.ownerId, new Hit
                        {
                            amount = m.d, crit = m.cr == 1, element = (Element)m.el, isDot = m.dot == 1,
                            dir = new Vector3(m.dx, 0f, m.dz), knock = m.kn, stun = m.stn, root = m.rot,
                            slow = m.slw, slowDur = m.sld, burnDps = m.bdp, burnDur = m.bdu,
                            bleedDps = m.ldp, bleedDur = m.ldu});
                    break;
                case "tg":
                    RemoteTelegraph(m);
                    break;
                case "ep":
                    RemoteProjectile(m);
                    break;
                case "w":
                    sharedAdmission.Welcome(m.slRequired);
                    MyId = m.id;
                    // the room's agreed PvP rule, announced once at welcome
                    RoomPv = m.pv;
                    // Only 1 and 2 are accepted as Lodestar depths policies; any other value
                    // becomes 0. This applies only in a Lodestar room that is not a depths room.
                    if (roomMap == MapId.LodestarReaches && !roomLodestarDepths)
                        lodestarDepthsPolicy = m.ldPolicy == 1 || m.ldPolicy == 2
                            ? m.ldPolicy : 0;
                    WelcomeDepths25(m.dc);
                    AcceptDepthsPvpWelcome(m.pvp, m.pvl, m.pvc);
                    // Early states from a previous room are discarded before new ones can arrive.
                    unplaced.Clear();
                    MyLeaderboardRank = Mathf.Max(0, m.lr);
                    // remember the ids we have had, bounded by clearing the whole set
                    if (!string.IsNullOrEmpty(MyId))
                    {
                        // The id set is cleared once it exceeds 32, then the new id is added, so
                        // it never holds more than 33.
                        if (pastIds.Count > 32) pastIds.Clear();
                        pastIds.Add(MyId);
                    }
                    if (!roomLodestarDepths)
                        Rift.OnRoomWelcome();
                    if (Boss.I && !roomLodestarDepths)
                    {
                        // The boss gets the set of non-empty seat ids from the welcome's player
                        // list.
                        HashSet<string> bossSeats = new HashSet<string>();
                        if (m.ps != null)
                            foreach (PState p in m.ps)
                                if (p != null && !string.IsNullOrEmpty(p.id))
                                    bossSeats.Add(p.id);
                        Boss.I.OnRoomJoined(bossSeats);
                    }
                    if (rejoining)
                    {   // the room was waiting for us: resume quietly
                        // `arrived` excludes `prevId`, our own id before the reconnect, so we are
                        // never treated as a remote.
                        HashSet<string> arrived = new HashSet<string>();
                        if (m.ps != null)
                            foreach (PState p in m.ps)
                                if (p != null && !string.IsNullOrEmpty(p.id) && p.id != prevId)
                                    arrived.Add(p.id);
                        // anyone who left while we were away
                        List<string> gone = new List<string>();
                        // Remotes missing from the welcome list left during the outage. They
                        // vanish and are removed with their early balances.
                        foreach (var kv in Remotes) if (!arrived.Contains(kv.Key)) gone.Add(kv.Key);
                        foreach (string k in gone)
                        { if (Remotes.TryGetValue(k, out var rp) && rp) rp.Vanish(); Remotes.Remove(k);
                          remoteEarlyBalances.Remove(k); }
                        // Present players are upserted with `false`, unlike the `true` used on a
                        // fresh join.
                        if (m.ps != null)
                            foreach (PState p in m.ps)
                                if (p != null && p.id != prevId) Upsert(p, false);
                        // anything we owned still wears our coat — carry it over to our new id
                        foreach (Enemy em in Enemy.Active)
                            if (em && !em.puppet && em.netId != 0 && (em.ownerId == prevId || string.IsNullOrEmpty(em.ownerId)))
                                em.ownerId = MyId;
                        // The reconnect path welcomes Lode and Elysium state, posts a chat notice
                        // and breaks. It does not set `freshJoin` or clear remotes.
                        WelcomeLode(m);
                        ReceiveElyWelcome(m);
                        AddChat(null, "Reconnected.", false, true);
                        break;
                    }
                    // `freshJoin` set here makes the next "h" purge local monsters if we are not
                    // the host.
                    freshJoin = true;
                    ClearRemotes();
                    WelcomeLode(m);
                    ReceiveElyWelcome(m);
                    if (m.ps != null) foreach (PState p in m.ps) Upsert(p, true);
                    // Counted after the upserts. For example, 1 gives "1 hero here", 3 gives "3
                    // heroes here", and 0 gives "you are the first here".
                    int here = Remotes.Count;
                    AddChat(null, "Connected to " + World.MapName + (here > 0
                        ? " - " + here + (here == 1 ? " hero" : " heroes") + " here"
                        : " - you are the first here"), false, true);
                    break;
                case "j":
                    // A join without a player record is ignored.
                    if (m.p == null) break;
                    Upsert(m.p, true);
                    AddChat(null, Loc.Raw(m.p.n + Loc.T(" arrived")), false, true);
                    break;
                case "l":   // they left the room
                    // The leaver's crown is cleared before their remote is removed.
                    if (!string.IsNullOrEmpty(m.id))
                        LodeWorld.OnLxCrown(m.id, false, 0);
                    if (m.id != null && Remotes.TryGetValue(m.id, out var leaver))
                    {
                        // The leave notice and vanish only happen for a live object; the map entry
                        // is removed either way.
                        if (leaver)
                        { AddChat(null, Loc.Raw(leaver.heroName + Loc.T(" left")), false, true); leaver.Vanish(); }
                        Remotes.Remove(m.id);
                    }
                    if (m.id != null)
                    {
                        unplaced.Remove(m.id);   // a state that lost the race against their exit
                        remoteEarlyBalances.Remove(m.id);
                        ForgetAuraStamp05(m.id);
                    }
                    if (IsHost) ownT = 0;   // claims of monsters they owned revert to the host
                    // A null id uses the empty-string key, so the removal does not throw.
                    clocks.Remove(m.id ?? "");
                    break;
                case "bp":
                    // Badges for ourselves, with no id, or with no badge data are ignored.
                    if (string.IsNullOrEmpty(m.id) || m.id == MyId || m.bp == null) break;
                    // A placed remote applies the badge now; a player still waiting in `unplaced`
                    // keeps it for when they are placed.
                    if (Remotes.TryGetValue(m.id, out var seenBadge) && seenBadge)
                        seenBadge.ApplySeasonAppearance(m.bp, m.bpc);
                    else if (unplaced.TryGetValue(m.id, out var earlyBadge))
                    { earlyBadge.bp = m.bp; earlyBadge.bpc = m.bpc; }
                    break;
                case "ap":  // appearance, aura, pet and loadout
                    // The aura stamp is read before any id checks, so it runs for every "ap",
                    // including our own id.
                    ReadAuraStamp05(m.id, m.va, m.vak, m.vc);
                    if (m.id != null && m.id != MyId && Remotes.TryGetValue(m.id, out var dressed) && dressed)
                    {
                        dressed.ApplyAppearance(m.av, m.ap, m.ia);
                        dressed.SetPet(m.pet);
                        dressed.SetLoadout(m.lo);
                    }
                    else if (m.id != null && unplaced.TryGetValue(m.id, out var early))
                    { early.av = m.av; early.ap = m.ap; early.ia = m.ia; early.pet = m.pet;
                      early.va = m.va; early.vak = m.vak; early.vc = m.vc;
                      if (m.lo != null) early.lo = m.lo; }
                    break;
                case "s":
                    // Our own echoed state and id-less states are ignored.
                    if (m.id == null || m.id == MyId) break;
                    ReadAuraStamp05(m.id, m.va, m.vak, m.vc);
                    if (!Remotes.TryGetValue(m.id, out var rem) || !rem)
                    {
                        // A waiting player's record is refreshed from this state and then
                        // upserted. Max HP is at least 1, and level is kept unless a positive one
                        // arrives.
                        if (unplaced.TryGetValue(m.id, out var waiting))
                        {
                            waiting.va = m.va; waiting.vak = m.vak; waiting.vc = m.vc;
                            waiting.x = m.x; waiting.z = m.z; waiting.vx = m.vx; waiting.vz = m.vz;
                            waiting.y = m.y; waiting.an = m.an; waiting.hp = m.hp;
                            waiting.mh = Mathf.Max(1, m.mh);
                            waiting.pvp = m.pvp; waiting.pve = m.pve;
                            if (m.lv > 0) waiting.lv = m.lv;
                            Upsert(waiting, true);
                        }
                    }
                    // The lookup is repeated because the upsert above may just have created the
                    // remote.
                    if (!Remotes.TryGetValue(m.id, out rem) || !rem) break;
                    rem.SetDepthsPkFlags(m.pvp, m.pva, m.pve);
                    rem.DepthsPvpSkillsCapable = m.pvc == 1;
                    rem.leaderboardRank = Mathf.Max(0, m.lr);
                    float sentAt = -1f, sentSpread = 0.1f;
                    // Hero states use a 0.075 value and mode 1 for clock mapping, where enemy
                    // snapshots use 0.08 and 0.
                    if (m.ts > 0) sentAt = SenderTime(m.id, m.ts, 0.075f, 1, out sentSpread);
                    rem.Push(m.x, m.z, m.vx, m.vz, m.y, m.an, m.hp, m.mh, m.lv, sentAt,
                        sentSpread);
                    break;
                case "rank":   // slower leaderboard state, kept off per-step movement
                    // Rank is never negative; our own rank goes to `MyLeaderboardRank` rather than
                    // a remote.
                    if (m.id == MyId) MyLeaderboardRank = Mathf.Max(0, m.lr);
                    else if (m.id != null && Remotes.TryGetValue(m.id, out var ranked) && ranked)
                        ranked.leaderboardRank = Mathf.Max(0, m.lr);
                    break;
                case "c":
                    if (m.id == null || !Remotes.TryGetValue(m.id, out var caster) || !caster) break;
                    // The cast is queued with the sender's clock time so playback can line up with
                    // when it was cast.
                    caster.QueueCast(m.a, new Vector3(m.x, 0f, m.z), m.ex == 1, m.w, new Vector3(m.dx, 0f, m.dz), m.vk, m.ph,
                        SenderClock(m.id, m.ts));
                    break;
                case "ws":  // a wild pet belonging to someone in this room
                    if (m.id == MyId) break;
                    // Our own wild-pet echoes are ignored.
                    WildPet.OnNetState(m.id, m.wi, m.a, m.sh == 1, m.lv,
                        new Vector3(m.x, 0f, m.z), m.y, m.hpf, m.mhf);
                    break;
                case "wk":
                    if (m.id == MyId) break;
                    WildPet.OnNetGone(m.wi, m.kl == 1);
                    break;
                case "wh":
                    Vector3 hitFrom = Vector3.zero;
                    WildPet wp;
                    // A hit on an unknown or destroyed wild pet is dropped.
                    if (!WildPet.ByWid.TryGetValue(m.wi, out wp) || !wp) break;
                    // The source defaults to 2 units behind the pet along the hit direction,
                    // unless the sender's remote is known.
                    hitFrom = wp.Pos - new Vector3(m.dx, 0f, m.dz) * 2f;
                    if (m.from != null && Remotes.TryGetValue(m.from, out var wsrc) && wsrc)
                        hitFrom = wsrc.Pos;
                    HandFrom = m.from;
                    try
                    {
                        // A single remote hit on a wild pet is capped at half its max HP. For
                        // example, 300 damage against 400 max HP becomes 200.
                        WildPet.OnNetHit(m.wi, new Hit
                        {
                            amount = Mathf.Min(m.d, wp.maxHp * 0.5f), crit = m.cr == 1,
                            element = (Element)m.el, isDot = m.dot == 1, sfx = "",
                            source = Hand(hitFrom), dir = new Vector3(m.dx, 0f, m.dz), knock = Mathf.Clamp(m.kn, 0f, RoomDeathHold),
                            slow = Mathf.Clamp01(m.slw), slowDur = Mathf.Clamp(m.sld, 0f, 6f),
                            burnDps = Mathf.Max(0f, m.bdp), burnDur = Mathf.Clamp(m.bdu, 0f, 8f),
                            bleedDps = Mathf.Max(0f, m.ldp), bleedDur = Mathf.Clamp(m.ldu, 0f, 8f)});
                    }
                    finally { HandFrom = null; }
                    break;
                case "hz":   // a hazard telegraph from someone else
                    if (m.id == MyId) break;
                    // As with "ev", `ago` becomes a start offset in seconds only on Lodestar with
                    // `RoomPv` 5 or more, clamped to 32.
                    WorldEvents.OnNetHazard(m.a, new Vector3(m.x, 0f, m.z),
                        new Vector3(m.dx, 0f, m.dz), m.d, m.w, World.Map == MapId.LodestarReaches
                        && RoomPv >= 5 ? Mathf.Clamp(m.ago / 1000f, 0f, 32f) : 0f);
                    break;
                case "fs":   // fossils from someone else
                    if (m.id == MyId) break;
                    WorldEvents.OnNetFossils(m.fx, m.fk); break;
                case "er":   // a thaw result from someone else
                    if (m.id == MyId) break;
                    WorldEvents.OnNetThawResult(m.a == 1); break;
                case "lx":   // shared encounters: Elysium or Lodestar Reaches
                    {
                        // The shared-encounter tag is routed by the room's map: Elysium goes to
                        // `ReceiveEly`, and any other map to `ReceiveLode`.
                        if (roomMap == MapId.Elysium) { ReceiveEly(m); break; }
                        ReceiveLode(m);
                        break;
                    }
                case "ro":   // shared rift: open
                    if (m.id == MyId) break;
                    // The rift encounter is recorded as an activity before the rift opens.
                    ActivityEncounterStart("rift");
                    Rift.OnNetOpen(new Vector3(m.x, 0f, m.z), m.a, m.id); break;
                case "rc":   // shared rift: phase change (clear / fail)
                case "rx":   // shared rift: reward granted
                case "rw":   // shared rift: wipe
                    if (m.id == MyId) break;
                    Rift.OnNetEvent(m.t, m.a, m.id); break;
                case "bw":   // the Blood God council: who is holding the fight right now
                    if (!Boss.I) break;
                    // A missing owner id is passed as an empty string.
                    Boss.I.OnNetOwner(m.id ?? "", m.lv, m.bst); break;
                case "bs":   // the boss owner's authoritative state
                if (Boss.I) {
                    // A state from a new sender with `bst` 1 or 2 makes it the boss owner before
                    // the checks below, which compare against `netOwner`.
                    if (!string.IsNullOrEmpty(m.id)
                        && m.id != MyId && m.id != Boss.I.netOwner
                        && (m.bst == 1 || m.bst == 2))
                        Boss.I.OnNetOwner(m.id, m.lv, m.bst);
                    // Lodestar and Elysium boss blocks are extracted only in shared rooms of those
                    // maps.
                    LodeBossWire lb = LodeShared ? LodeBossOf(m) : null;
                    ElyBossWire elyB = ElyShared ? ElyBossOf(m) : null;
                    if (m.id == Boss.I.netOwner && elyB != null) ReceiveElyBoss(elyB);
                    // Only the owner's state is applied. HP comes from the Lodestar block, then
                    // the Elysium block, then the plain fields, clamped to 0..max for the first
                    // two.
                    if (m.id == Boss.I.netOwner) Boss.I.OnNetState(m.x, m.z, m.y,
                        lb != null ? Mathf.Clamp(lb.hp, 0f, lb.mh)
                        : elyB != null ? Mathf.Clamp(elyB.hp, 0f, elyB.mh) : m.hp,
                        lb != null ? lb.mh : elyB != null ? elyB.mh : m.mh, m.ph,
                        m.lv, m.pb, m.bst, m.w);
                    // Lodestar boss parts are applied only on a replica of the owner's fight
                    if (m.id == Boss.I.netOwner && Boss.I.Replica && lb != null)
                        Boss.I.LodeBossApply(lb.sf == 1,
                            new Vector3(lb.x, 0f, lb.z), Mathf.Clamp(lb.d, 0f, 12f));
                }
                break;
                case "ba":   // the Blood God's telegraphed attack from its owner — puppets only; we do not simulate the boss
                    if (!Boss.I || m.id != Boss.I.netOwner) break;
                    // Lodestar attack 47 with wave 1 to 3 is diverted. The wave plays only on a
                    // replica, for messages under 1500 ms old and outside the stale drain. The
                    // case then ends either way.
                    if (LodeShared && m.a == 47 && m.mw >= 1 && m.mw <= 3)
                    {
                        if (Boss.I.Replica && m.ago < 1500f && !staleDrain)
                            Boss.I.LodeStarfallWave(new Vector3(m.bx, 0f, m.bz),
                                new Vector3(m.tx, 0f, m.tz), Mathf.Clamp(m.ago / 1000f, 0f, ElyRootMax));
                        break;
                    }
                    // Other attacks go to the boss with their seed, target, phase and origin, plus
                    // `ago` unconverted.
                    Boss.I.OnNetAttack(m.a, m.sd, m.tg, m.ph, m.am == 1,
                        new Vector3(m.tx, 0f, m.tz), new Vector3(m.bx, 0f, m.bz), m.by, m.ago);
                    break;
                case "bk":   // the boss was killed — for everyone
                    // The Elysium fight ends before any boss check, even with no boss present.
                    ElyFightEnded();
                    if (!Boss.I) break;
                    // With an owner id, only the owner's report kills a boss in fight. Without
                    // one, any report kills a boss in fight. Otherwise, in `RoomPv` 4 or more with
                    // a positive `r`, an idle boss is marked dead.
                    if (!string.IsNullOrEmpty(m.id) ? m.id == Boss.I.netOwner : Boss.I.InFight)
                        Boss.I.OnNetKilled(m.r);
                    else if (RoomPv >= 4 && m.r > 0f && Boss.I.InFight)
                    {
                        Boss.I.OnNetKilled(m.r);
                    }
                    else if (RoomPv >= 4 && m.r > 0f) Boss.I.OnNetDead(m.r);
                    break;
                case "br":   // the fight was cancelled: back to ready, nothing dies, nothing pays
                    ElyFightEnded();
                    // Only the owner can cancel the fight.
                    if (!Boss.I || m.id != Boss.I.netOwner) break;
                    Boss.I.OnNetReset();
                    break;
                case "bd":   // the boss fell before we met it
                    if (!Boss.I || RoomPv < 4) break;
                    // While rejoining, a boss still in fight with `r` above 120000 is killed
                    // rather than just marked dead.
                    if (rejoining && Boss.I.InFight && m.r > 120000f)
                    { Boss.I.OnNetKilled(m.r); break; }
                    Boss.I.OnNetDead(m.r); break;
                case "bq":   // heat against the boss: a Lodestar tithe or an Elysium vigil
                    if (!Boss.I || RoomPv < 4 || m.id == MyId) break;
                    // Heat goes to the Lodestar tithe (`RoomPv` 5 or more), the Elysium vigil
                    // (`RoomPv` 6 or more), or the plain boss otherwise.
                    if (World.Map == MapId.LodestarReaches && RoomPv >= 5)
                        ReceiveLodeTithe(m.d);
                    else if (World.Map == MapId.Elysium && RoomPv >= 6)
                        ReceiveElyVigil(m.d);
                    else Boss.I.OnNetHeat(m.d);
                    break;
                case "bz":   // a brazier lit against the boss
                    if (RoomPv < 4 || m.id == MyId) break;
                    // The Lodestar and Elysium paths do not need a boss object; only the plain
                    // brazier path does.
                    if (World.Map == MapId.LodestarReaches && RoomPv >= 5)
                        ReceiveLodeBrazier(m);
                    else if (World.Map == MapId.Elysium && RoomPv >= 6)
                        ReceiveElyStake(m.a);
                    else
                    {
                        if (!Boss.I) break;
                        Boss.I.OnNetBrazier(m.a);
                    }
                    break;
                case "bh":   // a hit aimed at the boss
                    // Boss hits are applied only by the current boss owner.
                    if (!Boss.I || Boss.I.netOwner != MyId) break;
                    // Without a known sender, the source is placed 3 units behind the boss along
                    // the hit direction.
                    Vector3 bossHit = Boss.I.Pos - new Vector3(m.dx, 0f, m.dz) * 3f;
                    if (m.from != null && Remotes.TryGetValue(m.from, out var bsrc) && bsrc)
                        bossHit = bsrc.Pos;
                    HandFrom = m.from;
                    try
                    {
                        // One remote hit on the boss is capped at 20% of its max HP.
                        Boss.I.OnNetHit(new Hit
                        {
                            amount = Mathf.Min(m.d, Boss.I.maxHp * 0.2f), crit = m.cr == 1,
                            element = (Element)m.el, isDot = m.dot == 1, sfx = "",
                            source = Hand(bossHit), activitySource = m.from, dir = new Vector3(m.dx, 0f, m.dz),
                            knock = Mathf.Clamp(m.kn, 0f, RoomDeathHold), slow = Mathf.Clamp01(m.slw),
                            slowDur = Mathf.Clamp(m.sld, 0f, 6f),
                            burnDps = Mathf.Max(0f, m.bdp), burnDur = Mathf.Clamp(m.bdu, 0f, 8f),
                            bleedDps = Mathf.Max(0f, m.ldp), bleedDur = Mathf.Clamp(m.ldu, 0f, 8f)});
                    }
                    finally { HandFrom = null; }
                    break;
                case "lt":   // someone else's world-object loot, shared as event not item
                    if (m.id == null || m.id == MyId || !Remotes.TryGetValue(m.id, out var who) || !who) break;
                    // Only Legendary through Mythic finds are announced; any other rarity is
                    // dropped.
                    if (m.ra < (int)Rarity.Legendary || m.ra > (int)Rarity.Mythic) break;
                    LootDrop.OthersFind(new Vector3(m.x, 0f, m.z), (Rarity)m.ra, (Power)Mathf.Max(0, m.pw));
                    // A power name is looked up only for a positive power; otherwise the message
                    // ends with "!".
                    string nm = m.pw > 0 ? Loot.Def((Power)m.pw).name : "";
                    AddChat(null, Loc.Raw(who.heroName + Loc.T(m.ra == (int)Rarity.Mythic ? " found a Mythic" : " found a Legendary")
                        + (nm.Length > 0 ? ": " + Loc.T(nm) : "!")), false, true);
                    break;
                case "top": // a top drop announced by the host
                    // Only ranks 1 to 3 are shown; the last argument marks our own drop.
                    if (m.a < 1 || m.a > 3) break;
                    Hud.TopArrival(m.n ?? "Hero", m.a, m.m ?? "", m.id == MyId);
                    break;
                case "m":
                    bool mine = m.id == MyId;
                    // Chat text that starts with `EmoteTag` followed by a valid emote index is
                    // treated as an emote, not as a message.
                    if (m.m != null && m.m.StartsWith(EmoteTag)
                        && int.TryParse(m.m.Substring(EmoteTag.Length), out int emote)
                        && emote >= 0 && emote < Hud.EmoteNames.Length)
                    {
                        // A remote sender shows the emote for 2.8 seconds, and our own shows over
                        // our head.
                        if (!mine && m.id != null && Remotes.TryGetValue(m.id, out var remote) && remote)
                        { remote.emote = emote; remote.emoteT = 2.8f; }
                        if (mine) Hud.EmoteOverHead(emote);
                        AddChat(null, mine ? "You " + Hud.EmoteVerb(emote, true)
                            : Loc.Raw(m.n + " " + Loc.T(Hud.EmoteVerb(emote, false))), mine, true);
                        // Emote 2 plays a distinct sound for others.
                        if (!mine) Sfx.Play(emote == 2 ? "charge" : "ui", 0.35f, 0.08f);
                    }
                    else
                    {
                        AddChat(m.n, m.m, mine, false);
                        // The VIP mark goes on the chat line just added by `AddChat` above.
                        if (m.vip == 1) Chat[Chat.Count - 1].vip = true;
                        // Remote senders also get a speech bubble, and our own message shows over
                        // our head when a player exists.
                        if (!mine && m.id != null && Remotes.TryGetValue(m.id, out var who2) && who2) who2.Say(m.m);
                        if (mine && Player.I) Hud.SayOverHead(m.m);
                        else if (!mine) Sfx.Play("ui", 0.25f, 0.08f);
                    }
                    break;
            }
        }
    } // closes Net : MonoBehaviour
} // closes namespace Jalsafen
