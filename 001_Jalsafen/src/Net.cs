/*
 * Keeps camp enemies in the depths in step between clients through a per-camp generation and
 * revision protocol, and gates depths PvP on a per-session welcome. A welcome or host change turns
 * the capability on. TickDepths25 then sends a query every two seconds until a "dz" reply marks
 * the transport ready. The host stages each pack, keeps a pending commit per room and resends it
 * once a second until a "dc" state commits it or a "dx" discards it. Received states are checked,
 * stored in depthsStates25 and used to rebuild the pack's enemies, and outgoing enemy messages
 * carry four-int bindings that are checked against those states.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Jalsafen
{
    public partial class Net : MonoBehaviour
    {
        /// <summary>
        /// depthsQuery25 asks TickDepths25 to send a query, and depthsQueryAt25 is the earliest
        /// time for the next one. Other handlers pull that time earlier with Mathf.Min instead of
        /// overwriting it.
        /// </summary>
        bool depthsCapability25, depthsReady25, depthsQuery25; float depthsQueryAt25, depthsSendAt25;
        const int DepthsPvpMaxHp = 1000, DepthsPvpTrapLimit = 60; const float DepthsPvpTargetRadius = .55f, DepthsPvpTrapRadius = 1.3f;
        bool depthsPvpWelcome, depthsPvpVisible, depthsPvpLoss, depthsPvpSkills, depthsPkArmed; int depthsPvpHp, depthsPvpCharacter;
        /// <summary>
        /// depthsPvpTransportEpoch only grows; ResetDepthsPvpTransport increments it on every
        /// reset.
        /// </summary>
        string depthsPvpLife, lastDepthsPvpDeath; long depthsPvpRevision; uint depthsPvpTransportEpoch; float depthsPkExposedUntil, depthsPkPendingUntil;
        static Mesh depthsTrapMesh;
        const int ElyProtocol = 6; public static float ElyBossAngle; public static int ElyBossFlags;
        float elyTokenAt, elyPulseAt, elyVigilHeat, elyVigilAt; bool elyHeroPending; Enemy elyStatusCaster; int elyStatus; float elyStatusSlow, elyStatusSecs;
        static int elyStakes; public static Action<Player, int, float> ElyStatusHook; const float ElyRootMax = 1.5f;
        static int lodeAttackSequence, lodePropSequence; float lodeTokenAt, lodeCrownAt, lodeTitheAt, lodeHeat; const int LodeProtocol = 5;
        bool roomLodestarDepths, lodestarDepthsUnsupported, lodestarDepthsConfirmed;

        public static Net I; public static string MyId; public static bool Connected;
        public static int MyLeaderboardRank = 0; public static string MyLeaderboardAccount = "";
        public const int ChatKeep = 150; public static float Ping; bool rejoining; bool freshJoin; string prevId;
        float snapT, ownT, aggroT; public static int RoomPv; const float DeadIdLife = 90f;
        MapId roomMap; bool wantRoom; float retryAt; float sendT, idleT, connectT; Vector3 lastSentPos; float lastSentYaw;
        int failures; float appearanceT; int[] lastAppearance; int[] lastLoadout; int lastPet; int lastItemAura17 = -1;
        volatile NativeLink nativeLink;
        const int NativeConnectTimeoutMs = 12000;
        long pausedAt; bool staleDrain;
        long lastHeardTicks; bool staleRejoin;
        const int StreamE = 0, StreamS = 1;

        int sendCursor; float dotT;
        const float OwnKillHold = 5f;
        const float RoomDeathHold = 30f;
        public static string HandFrom;

        /// <summary>
        /// False only while this client has the capability, is connected and has not yet received
        /// "dz". With no instance or no capability it reports ready, so callers are never blocked.
        /// </summary>
        public static bool DepthsCampReady25 { get => !I || !I.depthsCapability25 || !Connected || I.depthsReady25; }
        /// <summary>
        /// True while the enemy sits in depthsZeros25 as the same object and under the same
        /// generation it had when it was held at zero hp.
        /// </summary>
        public static bool DepthsTerminalPending25(Enemy enemy) { return I && enemy && I.depthsZeros25.TryGetValue(enemy.netId, out DepthsZero25 held) && held.enemy == enemy && held.generation == enemy.depthsGeneration25; }
        static Pack DepthsPack25(int room) { foreach (Pack pack in Spawner.Packs) if (pack.depthsRoom25 == room) return pack; return null; }
        /// <summary>
        /// Accepts exactly 32 characters, each a digit or a lowercase letter a through f.
        /// Uppercase, null or any other length fails.
        /// </summary>
        static bool DepthsNonce25(string value) {
            if (value == null || value.Length != 32) return false;
            foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
        /// <summary>
        /// Iterates over a copied list because DestroyDepthsCopy25 removes entries from
        /// depthsZeros25 while the loop runs. Only staged pending packs have their spawn cancelled
        /// before every table is cleared and all flags and times go back to zero.
        /// </summary>
        void ResetDepthsTransport25() {
            foreach (DepthsZero25 held in new List<DepthsZero25>(depthsZeros25.Values)) if (held.enemy) DestroyDepthsCopy25(held.enemy);
            depthsZeros25.Clear();
            foreach (DepthsPending25 pending in depthsPending25.Values) if (pending.pack != null && pending.pack.DepthsStaged25) pending.pack.CancelSpawn();
            depthsPending25.Clear(); depthsStates25.Clear();
            depthsCapability25 = depthsReady25 = depthsQuery25 = false; depthsQueryAt25 = depthsSendAt25 = 0;
        }
        /// <summary>
        /// The capability holds only for value 1, and on LodestarReaches only when the room is
        /// flagged as lodestar depths. A query time of 0 makes the next tick send a query at once.
        /// </summary>
        void WelcomeDepths25(int capability) { depthsCapability25 = capability == 1 && (roomMap != MapId.LodestarReaches || roomLodestarDepths); depthsReady25 = false; depthsQuery25 = depthsCapability25; depthsQueryAt25 = 0; }
        /// <summary>
        /// Returns false only when the depths path does not apply: no instance, no capability, not
        /// connected, no pack or a negative room. Otherwise it returns true even when nothing is
        /// queued, as for a non-host, before ready, for a duplicate nonce, or for an unstaged or
        /// incomplete pack.
        /// </summary>
        public static bool BeginDepthsCommit25(Pack pack) {
            if (!I || !I.depthsCapability25 || !Connected || pack == null || pack.depthsRoom25 < 0) return false;
            if (!IsHost || !I.depthsReady25) return true;
            if (I.depthsPending25.TryGetValue(pack.depthsRoom25, out DepthsPending25 pending) && pending.nonce == pack.depthsNonce25) return true;
            // A commit needs every kind slot filled by a live enemy and a well-formed nonce.
            if (!pack.DepthsStaged25 || pack.alive.Count != pack.kinds.Length || !DepthsNonce25(pack.depthsNonce25)) return true;
            var rows = new List<float>(pack.alive.Count * 12);
            foreach (Enemy enemy in pack.alive) {
                if (!enemy || enemy.dead || enemy.netId <= 0) return true;
                // The host claims each enemy before packing its row, so each row lists this client
                // as owner.
                enemy.ownerId = MyId; PackEnemy(rows, enemy, enemy.NetCodeOf(), Time.unscaledTime);
            }
            // previous is the camp's last known generation, or 0 for a first commit. A "dc" reply
            // commits the pack only if its generation equals previous + 1.
            int previous = I.depthsStates25.TryGetValue(pack.depthsRoom25, out DepthsState25 state) ? state.generation : 0;
            var commit = new DepthsCommit25 { c = pack.depthsRoom25, n = pack.depthsNonce25, g = previous, e = rows.ToArray() };
            // retry 0 lets the very next TickDepths25 send the body.
            I.depthsPending25[pack.depthsRoom25] = new DepthsPending25 { pack = pack, nonce = commit.n, previous = previous, body = JsonUtility.ToJson(commit), retry = 0 };
            return true;
        }

        void TickDepths25() {
            if (!depthsCapability25 || !Connected || string.IsNullOrEmpty(HostId)) return;
            float at = Time.unscaledTime;
            if (depthsQuery25 && at >= depthsQueryAt25) { Send(JsonUtility.ToJson(new DepthsQuery25())); depthsQueryAt25 = at + 2f; }
            if (!depthsReady25) return;
            TickDepthsZero25(at); FlushDepthsHeld25();
            if (!IsHost) return;
            // Packs holding any legacy enemy are skipped, as are rooms that already have a pending
            // commit. A pack is staged fresh only when no state exists yet for its room.
            foreach (Pack pack in Spawner.Packs) if (pack.depthsRoom25 >= 0 && !depthsPending25.ContainsKey(pack.depthsRoom25) && !pack.alive.Exists(e => e && e.depthsLegacy25)) {
                if (pack.DepthsStaged25) BeginDepthsCommit25(pack);
                else if (!depthsStates25.ContainsKey(pack.depthsRoom25) && pack.StageDepthsCommit25()) BeginDepthsCommit25(pack);
            }
            // At most one pending body goes out per call, and then sending pauses for 0.125 s.
            // Each body waits at least 1 s before it is resent. With three pending rooms, one body
            // leaves roughly every 0.125 s.
            if (at < depthsSendAt25) return;
            foreach (DepthsPending25 pending in depthsPending25.Values) if (at >= pending.retry) {
                    Send(pending.body); pending.retry = at + 1f; depthsSendAt25 = at + 0.125f; return;
                }
        }

        /// <summary>
        /// Enemies outside the shared room area are always refused, even without the capability.
        /// Null enemies and enemies held at zero hp are refused once the capability is on.
        /// </summary>
        static bool DepthsSendAllowed25(Enemy enemy) {
            if (enemy && !SharedRoomOwnsPoint(World.Map, enemy.Pos)) return false;
            if (!I || !I.depthsCapability25) return true;
            if (!enemy) return false; if (I.depthsZeros25.ContainsKey(enemy.netId)) return false;
            // pooled means the enemy is bound to a camp of a depths pack. Before ready, any
            // pooled, generation-bound or legacy enemy is refused.
            bool pooled = enemy.pack != null && enemy.pack.depthsRoom25 >= 0 && enemy.depthsCamp25 >= 0;
            if (!I.depthsReady25 && (pooled || enemy.depthsGeneration25 > 0 || enemy.depthsLegacy25)) return false;
            // && binds tighter than ||, so a generation-bound enemy passes only when its pack is
            // neither staged nor awaiting a depths reply.
            return enemy.depthsLegacy25 || !pooled || enemy.depthsGeneration25 > 0 && !enemy.pack.DepthsStaged25 && !enemy.pack.AwaitingDepths25;
        }
        /// <summary>
        /// Bindings are read in groups of four with the id first. A trailing partial group is
        /// ignored.
        /// </summary>
        static bool DepthsRowHasBinding25(int[] bindings, int id) { for (int i = 0; bindings != null && i + 3 < bindings.Length; i += 4) if (bindings[i] == id) return true; return false; }
        /// <summary>
        /// The four ints are netId, camp, generation and slot. Enemies with no camp or generation 0
        /// get null.
        /// </summary>
        static int[] DepthsBinding25(Enemy enemy) { return enemy && enemy.depthsCamp25 >= 0 && enemy.depthsGeneration25 > 0 ? new[] { enemy.netId, enemy.depthsCamp25, enemy.depthsGeneration25, enemy.depthsSlot25 } : null; }
        static int[] DepthsBinding25(int id) { Enemy enemy; return Enemy.ByNet.TryGetValue(id, out enemy) ? DepthsBinding25(enemy) : null; }
        /// <summary>
        /// Walks 12-float enemy rows with the net id at offset 0. Ids missing from Enemy.ByNet or
        /// without a camp add nothing, and an empty result is sent as null.
        /// </summary>
        static int[] DepthsBindings25(float[] rows) { var values = new List<int>(); for (int i = 0; rows != null && i + 11 < rows.Length; i += 12) { int[] binding = DepthsBinding25((int)rows[i]); if (binding != null) values.AddRange(binding); } return values.Count > 0 ? values.ToArray() : null; }
        static SOwn OwnershipPacket25(int[] enemies, string[] owners) { var values = new List<int>(); foreach (int id in enemies) { int[] b = DepthsBinding25(id); if (b != null) values.AddRange(b); } return new SOwn { ea = enemies, ids = owners, dg = values.Count > 0 ? values.ToArray() : null }; }
        /// <summary>
        /// With bindings present, the entry for id decides: an unknown camp returns false and
        /// schedules a query within 0.2 s. A known camp passes only if the generation matches and
        /// the slot holds this id. An id that is not alive fails.
        /// </summary>
        bool DepthsBindingCurrent25(int[] bindings, int id) {
            if (!depthsCapability25) return true;
            if (bindings != null) {
                // Malformed lists are rejected outright: a length that is not a multiple of four,
                // or more than 400 entries.
                if (bindings.Length % 4 != 0 || bindings.Length > 1600) return false;
                for (int i = 0; i < bindings.Length; i += 4) if (bindings[i] == id) {
                        if (!depthsStates25.TryGetValue(bindings[i + 1], out DepthsState25 state)) { depthsQuery25 = true; depthsQueryAt25 = Mathf.Min(depthsQueryAt25, Time.unscaledTime + .2f); return false; }
                        int s = bindings[i + 3]; return bindings[i + 2] == state.generation && s >= 0 && s < state.ids.Length && state.ids[s] == id && !state.dead.Contains(id);
                    }
            }
            // An unbound id fails if any known camp lists it. An enemy that belongs to a camp must
            // therefore always travel with its binding.
            foreach (DepthsState25 state in depthsStates25.Values) if (Array.IndexOf(state.ids, id) >= 0) return false;
            return true;
        }
        /// <summary>
        /// Marks the enemy dead in its camp state only if the message's binding for that id matches
        /// the stored generation. Only the first matching entry is used.
        /// </summary>
        void DepthsDeath25(Msg message) {
            if (!depthsCapability25 || message.dg == null) return;
            for (int i = 0; i + 3 < message.dg.Length; i += 4) if (message.dg[i] == message.eid && depthsStates25.TryGetValue(message.dg[i+1], out DepthsState25 state) && state.generation == message.dg[i+2]) { state.dead.Add(message.eid); return; }
        }
        /// <summary>
        /// The enemy is kept but disabled with hp 0 until a "dt" reply restores it or
        /// FinishDepthsZero25 retires it.
        /// </summary>
        void HoldDepthsZero25(Enemy enemy) { if (!enemy || enemy.depthsGeneration25 <= 0 || depthsZeros25.ContainsKey(enemy.netId)) return; enemy.hp = 0; enemy.enabled = false; depthsZeros25[enemy.netId] = new DepthsZero25 { enemy = enemy, generation = enemy.depthsGeneration25 }; }
        /// <summary>
        /// Iterates over a copy because DestroyDepthsCopy25 removes entries during the loop. Copies
        /// whose generation or binding went stale are destroyed.
        /// </summary>
        void TickDepthsZero25(float now) {
            if (Holding) return;
            foreach (var pair in new List<KeyValuePair<int, DepthsZero25>>(depthsZeros25)) {
                DepthsZero25 held = pair.Value; Enemy enemy = held.enemy;
                if (!enemy) { depthsZeros25.Remove(pair.Key); continue; }
                if (enemy.depthsGeneration25 != held.generation || !DepthsBindingCurrent25(DepthsBinding25(enemy), enemy.netId)) { DestroyDepthsCopy25(enemy); continue; }
                // Only the owner reports, at most once a second per enemy. It sends its current
                // row and a kill carrying the binding, then asks for a query within 1.25 s so the
                // server can answer.
                if (enemy.ownerId != MyId || now < held.retry) continue; held.retry = now + 1; var row = new List<float>(12); PackEnemy(row, enemy, enemy.NetCodeOf(), now);
                Send(JsonUtility.ToJson(EnemyPacket(row.ToArray(), now))); Send(JsonUtility.ToJson(new SKill { eid = enemy.netId, dg = DepthsBinding25(enemy) }));
                depthsQuery25 = true; depthsQueryAt25 = Mathf.Min(depthsQueryAt25, now + 1.25f);
            }
        }
        /// <summary>
        /// The id is marked dead for RoomDeathHold seconds and its prediction is dropped before the
        /// copy is destroyed.
        /// </summary>
        bool FinishDepthsZero25(int id) { if (!depthsZeros25.TryGetValue(id, out DepthsZero25 held)) return false; MarkDead(id, RoomDeathHold); predicted.Remove(id); DestroyDepthsCopy25(held.enemy); depthsZeros25.Remove(id); return true; }
        /// <summary>
        /// True means the message must stay in heldHits. That holds for a message that parses and
        /// carries bindings while the transport is not yet ready.
        /// </summary>
        bool HoldDepthsMessage25(string raw) { if (!depthsCapability25) return false; Msg m; try { m = JsonUtility.FromJson<Msg>(raw); } catch { return false; } return m != null && m.dg != null && m.dg.Length > 0 && !depthsReady25; }
        void FlushDepthsHeld25() {
            if (Holding || heldHits.Count == 0 || !Connected) return;
            // The queue is snapshotted and cleared first, so messages that must still wait can be
            // appended again without being seen twice in this pass.
            string[] jobs = heldHits.ToArray(); heldHits.Clear();
            foreach (string raw in jobs) {
                if (HoldDepthsMessage25(raw)) { heldHits.Add(raw); continue; }
                Msg m; try { m = JsonUtility.FromJson<Msg>(raw); } catch { continue; }
                // Messages with stale or malformed bindings are dropped, not requeued. Kill
                // messages first go through ReportBeforeKill.
                if (m == null || !DepthsBindingCurrent25(m.dg, m.eid)) continue;
                if (m.t == "k") ReportBeforeKill(raw); Send(raw);
            }
        }
        /// <summary>
        /// Versions come in triples of camp, generation and revision, with at most 16 triples. Only
        /// the first binding for id whose camp is known is checked.
        /// </summary>
        bool DepthsVersionCurrent25(int[] bindings, int[] versions, int id) {
            if (!depthsCapability25 || bindings == null) return true;
            for (int i = 0; i + 3 < bindings.Length; i += 4) if (bindings[i] == id && depthsStates25.TryGetValue(bindings[i+1], out DepthsState25 state)) {
                    if (versions == null || versions.Length % 3 != 0 || versions.Length > 48) return false;
                    // A matching triple with a revision lower than the stored one is rejected. An
                    // equal or higher one is accepted and raises the stored revision, so replies
                    // cannot go backwards.
                    for (int v = 0; v < versions.Length; v += 3) if (versions[v] == bindings[i+1] && versions[v+1] == state.generation) { if (versions[v+2] < state.revision) return false; state.revision = versions[v+2]; return true; }
                    return false;
                }
            return true;
        }


        void DepthsMessageReceived25(string raw) {
            if (!depthsCapability25) return;
            DepthsMessage25 m; try { m = JsonUtility.FromJson<DepthsMessage25>(raw); } catch { return; }
            if (m == null || m.v != 1) return;
            // "dt" re-enables an enemy held at zero hp, with hp capped at its max, but only if the
            // binding is current and the revision is not older.
            if (m.t == "dt") { if (m.hp > 0 && float.IsFinite(m.hp) && depthsZeros25.TryGetValue(m.eid, out DepthsZero25 held) && DepthsBindingCurrent25(m.dg, m.eid) && DepthsVersionCurrent25(m.dg, m.dv, m.eid)) { Enemy enemy = held.enemy; if (enemy) { enemy.hp = Mathf.Min(m.hp, enemy.maxHp); enemy.enabled = true; } depthsZeros25.Remove(m.eid); } return; }
            if (m.t == "dz") { depthsReady25 = true; depthsQuery25 = false; return; }
            // A discard cancels the pending spawn only when its nonce matches. In every case a
            // query is scheduled within 0.25 s to fetch the authoritative state.
            if (m.t == "dx") { if (depthsPending25.TryGetValue(m.c, out DepthsPending25 discarded) && discarded.nonce == m.n) { discarded.pack.CancelSpawn(); depthsPending25.Remove(m.c); } depthsQuery25 = true; depthsQueryAt25 = Mathf.Min(depthsQueryAt25, Time.unscaledTime + .25f); return; }
            if (m.t != "dc" || m.g < 1 || m.r < 1 || !DepthsNonce25(m.n)) return;
            Pack pack = DepthsPack25(m.c); if (pack == null || !ValidDepthsState25(m, pack)) return;
            depthsStates25.TryGetValue(m.c, out DepthsState25 current);
            // Older generations, and older revisions within the same generation, are ignored.
            if (current != null && (m.g < current.generation || m.g == current.generation && m.r < current.revision)) return;
            // survList maps slot to id: live slots take the id at offset 0 of their row, and dead
            // slots take the dead id. Validation has already checked that the two lists cover
            // every slot exactly once.
            int count = m.ks.Length; var survList = new int[count];
            for (int i = 0; i < m.ss.Length; i++) survList[m.ss[i]] = (int)m.e[i*12];
            for (int i = 0; i < m.ds.Length; i++) survList[m.ds[i]] = m.dead[i];
            // Within one generation the nonce, slot ids and kinds may not change. Only the
            // revision and the dead set may advance.
            if (current != null && current.generation == m.g && (current.nonce != m.n || current.ids.Length != survList.Length)) return;
            if (current != null && current.generation == m.g) for (int i = 0; i < count; i++) if (current.ids[i] != survList[i] || current.kinds[i] != m.ks[i]) return;
            DepthsState25 state = current;
            if (current == null || current.generation != m.g) state = new DepthsState25 { generation = m.g, nonce = m.n, ids = survList, kinds = (int[])m.ks.Clone() };
            state.revision = m.r; foreach (int id in m.dead) state.dead.Add(id);
            // The warden exit opens once the warden id is in the dead set.
            depthsStates25[m.c] = state; if (m.warden > 0 && state.dead.Contains(m.warden)) WorldGen.OpenWardenExit();
            if (depthsPending25.TryGetValue(m.c, out DepthsPending25 pending)) {
                // The pending commit succeeds only when this state is the next generation after
                // the one the commit was built on and carries its nonce. Any other state cancels
                // the staged spawn.
                if (pending.nonce == m.n && m.g == pending.previous + 1) pack.CommitDepths25(m.g); else pack.CancelSpawn();
                depthsPending25.Remove(m.c);
            } else if (pack.DepthsStaged25) pack.CancelSpawn();
            pack.kinds = new EnemyKind[count];
            for (int i = 0; i < count; i++) pack.kinds[i] = (EnemyKind)m.ks[i];
            pack.depthsGeneration25 = m.g; pack.depthsNonce25 = m.n;
            // Unbound live enemies outside this state are kept as legacy. Bound copies that are no
            // longer listed, or that are dead in the state, are destroyed.
            var legacyAlive = new List<Enemy>(); foreach (Enemy enemy in pack.alive.ToArray()) if (enemy) {
                    if (!enemy.dead && enemy.depthsCamp25 < 0 && enemy.depthsGeneration25 == 0 && !state.dead.Contains(enemy.netId) && Array.IndexOf(survList, enemy.netId) < 0) legacyAlive.Add(enemy);
                    else if (Array.IndexOf(survList, enemy.netId) < 0 || state.dead.Contains(enemy.netId)) DestroyDepthsCopy25(enemy);
                }
            pack.alive.Clear();
            for (int i = 0; i < m.ss.Length; i++) {
                int j = i*12, id = (int)m.e[j], slot = m.ss[i]; if (state.dead.Contains(id)) continue;
                // An existing object is reused only if it is alive and either unbound or bound to
                // this camp and generation. Otherwise it is destroyed and rebuilt as a puppet.
                Enemy enemy; Enemy.ByNet.TryGetValue(id, out enemy); if (enemy) { if (enemy.dead || enemy.depthsGeneration25 > 0 && (enemy.depthsCamp25 != m.c || enemy.depthsGeneration25 != m.g)) { DestroyDepthsCopy25(enemy); enemy = null; } }
                Vector3 w = new Vector3(m.e[j+3], 0, m.e[j+4]);
                int rawVariant = (int)m.e[j+8]; bool created = !enemy;
                if (created) {
                    // A respawned id must not stay in the dead, predicted or pending-ownership
                    // tables, or the new puppet could be hidden or mis-owned.
                    deadIds.Remove(id); predicted.Remove(id); pendingOwn.Remove(id); int wireVersion = Enemy.NaturalVersionFromWire(rawVariant);
                    // rawVariant packs flags: bits 0 and 1 are booleans, bits 2 to 7 minus 1 form
                    // one argument, and bit 22 selects 3 over 2.
                    enemy = Enemy.SpawnPuppet(id, (EnemyKind)(int)m.e[j+1], w, (int)m.e[j+2], (rawVariant & 1) != 0, (rawVariant & 2) != 0, (RareId)(int)m.e[j+9], m.ids[i], (rawVariant >> 2 & 63) - 1, Mathf.Floor(m.e[j+5]), wireVersion > 0, wireVersion, (rawVariant & 4194304) != 0 ? 3 : 2);
                }
                enemy.pack = pack; enemy.depthsCamp25 = m.c; enemy.depthsSlot25 = slot; enemy.depthsGeneration25 = m.g; enemy.depthsNonce25 = m.n;
                enemy.DepthsWarden25 = id == m.warden; enemy.depthsLegacy25 = false;
                if (created) enemy.home = new Vector3(m.home[slot*2], 0, m.home[slot*2+1]);
                if (created) enemy.NetState(w, new Vector3(m.e[j+10],0,m.e[j+11]), m.e[j+5], m.e[j+6], m.e[j+7], -1, .12f);
                // Ownership is reapplied when the owner id differs or when the puppet flag
                // disagrees with whether this client owns the enemy.
                if (enemy.ownerId != m.ids[i] || enemy.puppet == (m.ids[i] == MyId)) enemy.SetOwner(m.ids[i]);
                if (!enemy.gameObject.activeSelf) enemy.gameObject.SetActive(true); pack.alive.Add(enemy);
                // A freshly created copy whose offset 6 is 0 is held at zero hp, not shown as
                // alive.
                if (created && m.e[j+6] == 0) HoldDepthsZero25(enemy);
            }
            foreach (Enemy enemy in legacyAlive) if (enemy && !enemy.dead && !pack.alive.Contains(enemy)) pack.alive.Add(enemy);
            // waitMs -1 gives 0. Otherwise respawnT is 35 minus the wait in seconds, clamped to
            // 0..35; for example 12000 ms gives 23.
            pack.respawnT = m.waitMs < 0 ? 0 : Mathf.Clamp(35f - m.waitMs / 1000f, 0, 35); pack.respawnProbeT = 0; pack.respawnOccupied = pack.alive.Count > 0;
        }
        /// <summary>
        /// Clears the held entry and pack membership. It removes the registry entry only when it
        /// still points to this object, so a newer copy with the same id is left in place.
        /// </summary>
        static void DestroyDepthsCopy25(Enemy enemy) {
            if (!enemy) return; if (I) I.depthsZeros25.Remove(enemy.netId);
            if (enemy.pack != null) enemy.pack.alive.Remove(enemy);
            if (Enemy.ByNet.TryGetValue(enemy.netId, out Enemy active) && active == enemy) Enemy.ByNet.Remove(enemy.netId);
            enemy.gameObject.SetActive(false); Destroy(enemy.gameObject);
        }
        static bool ValidDepthsState25(DepthsMessage25 m, Pack pack) {
            // Checks the shape: 3 to 5 kinds, two home floats per kind, 12 floats and one owner
            // per survivor, survivors plus dead equal to kinds, and waitMs from -1 to 35000.
            if (m.ks == null || m.ks.Length < 3 || m.ks.Length > 5 || m.home == null || m.home.Length != m.ks.Length * 2 || m.ss == null || m.e == null || m.ids == null || m.dead == null || m.ds == null || m.e.Length != m.ss.Length * 12 || m.ids.Length != m.ss.Length || m.dead.Length != m.ds.Length || m.ss.Length+m.ds.Length != m.ks.Length || m.waitMs < -1 || m.waitMs > 35000) return false;
            // The boss room must have exactly three kinds. Every other room must report warden 0.
            bool keep = pack.center == WorldGen.DungeonBossRoom; if (keep && m.ks.Length != 3 || !keep && m.warden != 0) return false;
            var slots = new HashSet<int>(); var ids = new HashSet<int>();
            // Each kind must be defined, and its home must be finite, on the depths floor and
            // within 5 units of the pack center (squared distance 25).
            for (int i = 0; i < m.ks.Length; i++) if (!Enum.IsDefined(typeof(EnemyKind), m.ks[i]) || !float.IsFinite(m.home[i*2]) || !float.IsFinite(m.home[i*2+1]) || !WorldGen.DepthsFloor(new Vector3(m.home[i*2],0,m.home[i*2+1])) || (new Vector3(m.home[i*2],0,m.home[i*2+1]) - pack.center).sqrMagnitude > 25f) return false;
            for (int i = 0; i < m.ss.Length; i++) {
                int slot = m.ss[i]; int o = i*12; if (slot < 0 || slot >= m.ks.Length || !slots.Add(slot) || m.e[o] < 1 || m.e[o] != Mathf.Floor(m.e[o]) || !ids.Add((int)m.e[o]) || string.IsNullOrEmpty(m.ids[i]) || m.ids[i].Length > 256) return false;
                for (int k = 0; k < 12; k++) if (!float.IsFinite(m.e[o+k])) return false;
                // Each row's kind must match its slot and its level must be in the pack range.
                // Offset 6 must lie from 0 up to offset 7, offset 7 must be positive, offset 9
                // must be 0, and the position must be on the floor.
                if ((int)m.e[o+1] != m.ks[slot] || m.e[o+2] < pack.minL || m.e[o+2] > pack.maxL || m.e[o+6] < 0 || m.e[o+7] <= 0 || m.e[o+7] < m.e[o+6] || m.e[o+9] != 0 || !WorldGen.DepthsFloor(new Vector3(m.e[o+3],0,m.e[o+4]))) return false;
                // In the boss room slot 0 must hold the warden id, whether alive or dead.
                if (keep && slot == 0 && m.warden != (int)m.e[o]) return false;
            }
            for (int i = 0; i < m.ds.Length; i++) { int slot = m.ds[i]; if (slot < 0 || slot >= m.ks.Length || !slots.Add(slot) || m.dead[i] < 1 || !ids.Add(m.dead[i]) || keep && slot == 0 && m.warden != m.dead[i]) return false; }
            // Parsed as (survivors > 0) == (waitMs < 0): a state with survivors must send -1, and
            // a fully dead camp must send a wait from 0 to 35000.
            return m.ss.Length > 0 == (m.waitMs < 0);
        }
        /// <summary>
        /// Reads the live config value "pvp.drop" with a default of 0 and range 0 to 1, and enables
        /// drops at 0.5 or above.
        /// </summary>
        internal static bool PvpDropLive { get => LiveConfig.F("pvp.drop", 0, 0, 1) >= .5f; }
        void ResetDepthsPvpTransport() {
            depthsPvpTransportEpoch++; depthsPvpWelcome = depthsPvpVisible = depthsPvpLoss = depthsPvpSkills = false; depthsPvpLife = null; depthsPvpRevision = 0; depthsPvpHp = 0; depthsPvpCharacter = 0;
            depthsPkArmed = false; depthsPkExposedUntil = depthsPkPendingUntil = 0;
            foreach (DepthsTrapMarker marker in depthsTrapMarkers.Values) if (marker.point) Destroy(marker.point);
            depthsTrapMarkers.Clear();
        }
        /// <summary>
        /// Always resets first, so an unsupported welcome leaves PvP off. The accepted character is
        /// remembered so a later character switch makes DepthsPvpRoomCurrent fail.
        /// </summary>
        void AcceptDepthsPvpWelcome(int version, int lethal, int skills = 0) {
            ResetDepthsPvpTransport(); depthsPvpWelcome = version == 1 && WorldGen.DepthsAnnexVersion == 1 && WorldGen.HasDepthsAnnex && (roomMap != MapId.LodestarReaches || roomLodestarDepths);
            if (depthsPvpWelcome) { depthsPvpCharacter = Online.CharId; depthsPvpLoss = lethal == 1; depthsPvpSkills = skills == 1; }
        }
        bool DepthsPvpLinkReady() { return DepthsPvpRoomCurrent() && !Holding && !staleDrain && TState() == 1; }
        /// <summary>
        /// Requires a live accepted welcome, the room map matching the current world map, the same
        /// signed-in character that received the welcome, and no class choice, travel or trial in
        /// progress.
        /// </summary>
        bool DepthsPvpRoomCurrent() { return depthsPvpWelcome && Connected && wantRoom && roomMap == World.Map && Online.SignedIn && !Online.SeatLost && depthsPvpCharacter > 0 && depthsPvpCharacter == Online.CharId && !Game.ChoosingClass && !Game.Traveling && !Game.Trial; }
        internal static bool DepthsPvpRegionReady { get => I && I.DepthsPvpLinkReady(); }
        internal static bool DepthsPvpLossEnabled { get => DepthsPvpRegionReady && I.depthsPvpLoss && PvpDropLive; }
        static Unit hand; static Mesh epMesh;
        float sinceSend; Vector3 lastSentVel;
        public const string EmoteTag = "§e:";
        static int activityHero = 0; static int activityBindingGeneration; static float activityQuestAt; static float activitySourceRequestAt;
        static bool activityBossActive, activityBossWitnessBorn;
        static ActivityOrigin activityOrigin = new ActivityOrigin { map = (MapId)(-1) };
        static bool partyXpEnabled32; static string partyXpNonce32, partyXpEpoch32, partyXpToken32, partyXpSeat32;
        static int partyXpHero32, partyXpAccount32, partyXpGeneration32; static MapId partyXpMap32;
        static long partyXpClock32; static double partyXpClockAt32;
        bool sharedGuestNotice, sharedUpdateNotice;
        /// <summary>
        /// A host change can turn the capability on but never off. A new host, or one reached
        /// before ready, forces a fresh query at once, and a client that is no longer host cancels
        /// and drops every pending commit.
        /// </summary>
        void HostDepths25(string previous, int capability) {
            if (capability == 1 && (roomMap != MapId.LodestarReaches || roomLodestarDepths)) depthsCapability25 = true;
            if (!depthsCapability25) return;
            if (previous != HostId || !depthsReady25) { depthsReady25 = false; depthsQuery25 = true; depthsQueryAt25 = 0; }
            if (!IsHost) { foreach (DepthsPending25 pending in depthsPending25.Values) if (pending.pack != null) pending.pack.CancelSpawn(); depthsPending25.Clear(); }
        }
    }
}
