/*
 * Carries shared Lodestar Reaches state between clients. Local gameplay calls record machine
 * changes, pylon charges, props, prop actions, crown status and tithe heat into fixed pending
 * buffers. TickLode then drains those buffers into JSON messages, and all of them draw on one
 * token bucket that holds at most 12 tokens and refills at 6 per second. Incoming messages go
 * through ReceiveLode, WelcomeLode and the other receivers, which set ReplayingLode around their
 * apply calls so the public recorders return early instead of echoing replayed state. Enemy
 * packets can also carry per-mob runtime rows, captured by CaptureLodeStates and applied to
 * puppets by ApplyLodeStates with their timers reduced by the message age.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
namespace Jalsafen
{
    public partial class Net : MonoBehaviour
    {
        /// <summary>Online hero id for the local or a remote hero; empty when unknown.</summary>
        public static string LodeHeroId(Unit unit)
        {
            // The local hero is matched by reference against Player.I; a null MyId yields the
            // empty string rather than null.
            if (unit == Player.I) return MyId ?? "";
            // Remote heroes are found by a linear scan comparing each existing RemotePlayer's
            // ghost unit, so the key of the first match is returned; destroyed entries fail the
            // Unity bool check and are skipped.
            foreach (KeyValuePair<string, RemotePlayer> e in Remotes)
                if (e.Value && e.Value.GhostPlayer() == unit) return e.Key;
            return "";
        }

        /// <summary>Point and liveness for a local or remote hero, for prop homing.</summary>
        public static bool LodeHomingPoint(string id, out Vector3 at)
        {
            // at stays zero whenever false is returned, so the point is only meaningful when the
            // result is true.
            at = Vector3.zero;
            // A dead or absent local hero does not return here but falls through to the remote
            // lookup.
            if (id == MyId && Player.I && !Player.I.dead) { at = Player.I.Pos; return true; }
            RemotePlayer r;
            // A remote hero counts only while its RemotePlayer object exists and is not dead; an
            // empty id is rejected before the dictionary lookup.
            if (!string.IsNullOrEmpty(id) && Remotes.TryGetValue(id, out r) && r && !r.dead) { at = r.Pos; return true; }
            return false;
        }

        /// <summary>Next prop id from a wrapping 32-bit session sequence.</summary>
        public static int NewLodePropId() { if (lodePropSequence >= int.MaxValue) lodePropSequence = 0; return ++lodePropSequence; }
        /// <summary>
        /// Raising the counter to any higher id seen from the network makes later local ids
        /// continue above it; lower ids leave it untouched.
        /// </summary>
        public static void ObserveLodePropId(int id) { if (id > lodePropSequence) lodePropSequence = id; }
        /// <summary>Whether a prop owned by this enemy is still waiting to be sent.</summary>
        bool PendingLodeProp(Enemy e)
        {
            if (!LodeShared || !e) return false;
            for (int i = 0; i < lodeProps.Length; i++)
                if (lodeProps[i].owner == e && lodeProps[i].until > Time.unscaledTime) return true;
            return false;
        }

        /// <summary>Queues a cast or detonation fact for a prop.</summary>
        public static void LodePropAction(int casterId, int propId, int action, Vector3 at, Vector3 dir, int targetEnemy = 0, string targetHero = "")
        {
            // Action codes outside 1..3 and non-positive caster or prop ids are dropped, as is
            // anything raised while a received message is being replayed, so replays are never
            // re-broadcast.
            if (!LodeShared || ReplayingLode || casterId <= 0 || propId <= 0 || action < 1 || action > 3) return;
            // Only x and z are checked because the wire carries a ground-plane position and a yaw.
            if (!float.IsFinite(at.x) || !float.IsFinite(at.z) || !float.IsFinite(dir.x) || !float.IsFinite(dir.z)) return;
            // Action 1 on a prop that is still waiting in lodeProps clears that pending prop and
            // returns without queuing the action.
            if (action == 1)
                for (int i = 0; i < I.lodeProps.Length; i++)
                    if (I.lodeProps[i].owner && I.lodeProps[i].owner.netId == casterId && I.lodeProps[i].propId == propId)
                    { I.lodeProps[i] = new PendingProp(); return; }
            int slot = -1;
            for (int i = 0; i < I.lodeActions.Length; i++)
            {
                PendingAction q = I.lodeActions[i];
                // An existing slot with the same caster, prop and action wins, so a repeat
                // overwrites it with the newer data; otherwise the first empty slot is used.
                // Example: with slots [other, empty, same key], index 2 is chosen because the
                // match breaks out even after slot 1 was noted.
                if (q.prop == propId && q.caster == casterId && q.action == action) { slot = i; break; }
                if (slot < 0 && q.prop == 0) slot = i;
            }
            // No free slot: drop the new fact rather than replace an unsent one.
            if (slot < 0) return;
            // A negative enemy target becomes 0 and a null hero becomes empty; an unsent fact
            // expires 15 seconds of unscaled time after being queued.
            I.lodeActions[slot] = new PendingAction{ caster = casterId, prop = propId, action = action, target = Mathf.Max(0, targetEnemy), hero = targetHero ?? "", at = at, dir = dir, until = Time.unscaledTime + 15f };
        }
        /// <summary>
        /// Sends queued prop actions at one token each; TickLode calls it after the crown update
        /// and before machines, pylons and props.
        /// </summary>
        void TickLodeActions(float now)
        {
            for (int i = 0; i < lodeActions.Length; i++)
            {
                PendingAction q = lodeActions[i]; if (q.prop == 0) continue;
                // Expired facts are cleared without being sent.
                if (now >= q.until) { lodeActions[i] = new PendingAction(); continue; }
                bool carrier = false;
                // An action whose prop is still waiting in lodeProps is held back, so peers
                // receive the prop before any action on it.
                for (int j = 0; j < lodeProps.Length; j++) if (lodeProps[j].owner && lodeProps[j].owner.netId == q.caster && lodeProps[j].propId == q.prop) carrier = true;
                if (carrier) continue;
                // Running out of tokens ends the whole pass; the remaining facts stay queued for
                // the next tick.
                if (!LodeToken()) break;
                // Direction goes out as a yaw in degrees, Atan2(x, z) measured from +z toward +x,
                // which Quaternion.Euler(0, a, 0) * Vector3.forward turns back on receipt.
                // Example: dir (1, 0, 0) is sent as 90.
                Send(JsonUtility.ToJson(new SPropAction { o = q.caster, pi = q.prop, q = q.action, eid = q.target, u = q.hero, x = R2(q.at.x), z = R2(q.at.z), a = Mathf.Atan2(q.dir.x, q.dir.z) * Mathf.Rad2Deg }));
                lodeActions[i] = new PendingAction();
            }
        }
        /// <summary>
        /// Applies one prop row from a live message or, with welcome set, from a room snapshot.
        /// </summary>
        static void ReceiveLodeProp(LodePropWire row, bool welcome = false)
        {
            // Observing the id first pushes the local sequence past it before the prop is applied.
            if (row == null) return; ObserveLodePropId(row.pi);
            Enemy owner;
            // Power from a known Lode owner is capped by LodeDamageCap for that owner; rows whose
            // owner is unknown keep the power they were sent with.
            if (row.o > 0 && Enemy.ByNet.TryGetValue(row.o, out owner) && owner && owner.IsLode)
                row.pd = Mathf.Min(row.pd, LodeDamageCap(owner));
            // q 0 spawns or updates the prop itself; any other q is an action on a prop, and the
            // yaw is turned back into a forward vector.
            if (row.q == 0) LodeWorld.OnLxProp(row.id, row.o, row.i, row.x, row.z, row.a, row.l, row.r, row.tm, row.pi, welcome, row.mv == 1, row.ac, row.pd);
            else LodeWorld.OnLxPropAction(row.o, row.pi, row.q, new Vector3(row.x, 0, row.z), Quaternion.Euler(0, row.a, 0) * Vector3.forward, row.e, row.u, row.ac, row.id);
        }
        /// <summary>
        /// True while incoming state is being applied; the recorders check it and return early,
        /// which keeps received changes from being sent back out.
        /// </summary>
        public static bool ReplayingLode { get; private set; }
        /// <summary>
        /// Sender of the message being replayed; set by ReceiveLode and by WelcomeLode for each
        /// machine row, and reset to empty in their finally blocks.
        /// </summary>
        public static string LodeSenderId { get; private set; }
        /// <summary>
        /// Hero id from a pylon message, set only around ApplyPylon in ReceiveLode.
        /// </summary>
        public static string LodePylonHero { get; private set; }
        static LodeAttackWire LodeAttackOf(Msg m)
        {
            LodeMsg l = m as LodeMsg;
            // The attack row is returned only for a LodeMsg whose row has positive o and q;
            // anything else gives null.
            return l != null && l.lh != null && l.lh.o > 0 && l.lh.q > 0 ? l.lh : null;
        }
        static LodeBossWire LodeBossOf(Msg m)
        {
            LodeMsg l = m as LodeMsg;
            // Boss rows need a positive, finite max health and a finite health, or null is
            // returned.
            return l != null && l.lb != null && l.lb.mh > 0f && float.IsFinite(l.lb.mh) && float.IsFinite(l.lb.hp) ? l.lb : null;
        }
        static LodeMobWire[] LodeRowsOf(Msg m)
        {
            LodeMsg l = m as LodeMsg;
            // Mob rows are returned unchecked; ApplyLodeStates filters each one.
            return l == null ? null : l.ls;
        }
        /// <summary>
        /// Rounds up and saturates at int.MaxValue; zero, negative values and NaN give 0. Example:
        /// 2.1 becomes 3.
        /// </summary>
        static int WireInt(float v) { return v > 0 ? (int)Math.Min(int.MaxValue, Math.Ceiling(v)) : 0; }
        /// <summary>
        /// NaN and infinities fall back to min; finite values are clamped into min..1e12.
        /// </summary>
        static float LodeWireLife(float v, float min) { return float.IsFinite(v) ? Mathf.Clamp(v, min, 1e12f) : min; }
        static bool LodeLockHolder(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // The local id always holds the lock; a remote id holds it only while its RemotePlayer
            // exists and is not Silent.
            if (id == MyId) return true; RemotePlayer r; return Remotes.TryGetValue(id, out r) && r && !r.Silent;
        }
        /// <summary>
        /// Fills all four outputs and returns whether any of them carries live state: a positive
        /// link id, a hero id, or any positive timer, shield or chem value.
        /// </summary>
        static bool LodeRuntimeOf(Enemy e, out LodeRuntimeState st, out float mag, out float demag, out Vector2 extra)
        {
            st = e.LodeRuntime(); LodeRule.CaptureChem(e, out mag, out demag); extra = e.CaptureLodeCommon();
            return st.hostId > 0 || st.mirrorId > 0 || st.forgeLeaderId > 0 || st.forgeBank > 0 || st.chosenById > 0 || !string.IsNullOrEmpty(st.heroId) ||
                st.anchor > 0 || st.expose > 0 || st.reverse > 0 || st.inversion > 0 || st.forge > 0 || st.hatch > 0 ||
                st.shroud > 0 || st.shield > 0 || extra.x > 0 || extra.y > 0 || mag > 0 || demag > 0;
        }
        /// <summary>
        /// Returns 4 for an owned Lode enemy that carries runtime state or is still marked active,
        /// and 1 for everything else.
        /// </summary>
        int LodeFrameCost(Enemy e)
        {
            if (!LodeShared || !e || !e.IsLode || !LodeRule.Owned(e)) return 1;
            // Membership in the active set skips the capture, and it also keeps the cost at 4 for
            // the frame that sends the final cleared row.
            if (lodeRuntimeActive.Contains(e.netId)) return 4;
            LodeRuntimeState st; float a, b; Vector2 c;
            return LodeRuntimeOf(e, out st, out a, out b, out c) ? 4 : 1;
        }
        static SEnemies EnemyPacket(float[] rows, float at)
        {
            LodeMobWire[] lh = I ? I.CaptureLodeStates(rows) : null;
            // The SLodeEnemies subtype is used only when there are Lode rows to add.
            return lh == null ? new SEnemies { e = rows, ts = at, dg = DepthsBindings25(rows) }
                : new SLodeEnemies { e = rows, ts = at, ls = lh, dg = DepthsBindings25(rows) };
        }
        LodeMobWire[] CaptureLodeStates(float[] rows)
        {
            if (!LodeShared) return null;
            // One list is reused across calls and is cleared both before and after use.
            List<LodeMobWire> outRows = lodeRowsOut; outRows.Clear();
            // Enemy rows are 12 floats with the net id first, and the o + 11 bound skips a
            // trailing partial row. Example: 30 floats give rows at 0 and 12 only.
            for (int o = 0; o + 11 < rows.Length; o += 12)
            {
                Enemy e; if (!Enemy.ByNet.TryGetValue((int)rows[o], out e) || !LodeRule.Owned(e) || !e.IsLode) continue;
                LodeRuntimeState st; float mag, demag; Vector2 extra; bool relevant = LodeRuntimeOf(e, out st, out mag, out demag, out extra);
                // An enemy with no live state is skipped unless it was in the active set; it is
                // then removed from the set and one last row showing the cleared state is sent, so
                // puppets drop their state.
                if (!relevant && !lodeRuntimeActive.Remove(e.netId)) continue;
                if (relevant) lodeRuntimeActive.Add(e.netId);
                outRows.Add(new LodeMobWire { o = e.netId, h = st.hostId, u = st.heroId, r = st.mirrorId, fl = st.forgeLeaderId, fb = st.forgeBank, cb = st.chosenById,
                    an = st.anchor, ex = st.expose, rv = st.reverse, iv = st.inversion, fo = st.forge, ha = st.hatch, sh = st.shroud, sp = st.shield, ax = st.anvil.x, az = st.anvil.z,
                    ch = extra.x, cu = extra.y, mg = mag, dm = demag });
            }
            // Ids no longer in Enemy.ByNet are pruned from the active set only once it grows past
            // 512 entries.
            if (lodeRuntimeActive.Count > 512) lodeRuntimeActive.RemoveWhere(id => !Enemy.ByNet.ContainsKey(id));
            // Returning null rather than an empty array makes EnemyPacket fall back to the plain
            // packet.
            LodeMobWire[] r = outRows.Count > 0 ? outRows.ToArray() : null; outRows.Clear(); return r;
        }
        /// <summary>
        /// Applies mob rows from sender to its puppet enemies; age is how old the data is, and a
        /// nonzero only limits the update to that one net id.
        /// </summary>
        void ApplyLodeStates(LodeMobWire[] rows, string sender, float age = 0, int only = 0)
        {
            // Age is clamped to 0..15 seconds before it is subtracted.
            if (!LodeShared || rows == null) return; age = Mathf.Clamp(age, 0, 15f);
            foreach (LodeMobWire m in rows) { if (m == null || (only != 0 && m.o != only)) continue;
                // A row is ignored unless its enemy is a live Lode puppet whose owner is the
                // sender, so a peer's rows only change that peer's enemies.
                Enemy e; if (!Enemy.ByNet.TryGetValue(m.o, out e) || !e || e.dead || !e.IsLode || !e.puppet || e.ownerId != sender) continue;
                // Each timer is reduced by the age and floored at 0, while link ids, shield and
                // anvil apply unchanged. Example: an expose of 3 received 1.2 seconds old applies
                // as 1.8, and one received 5 seconds old applies as 0.
                e.RestoreLodeCommon(Mathf.Max(0, m.ch - age), Mathf.Max(0, m.cu - age));
                e.LodeRuntimeApply(new LodeRuntimeState { hostId = m.h, heroId = m.u, mirrorId = m.r, chosenById = m.cb, forgeLeaderId = m.fl, forgeBank = m.fb,
                    anchor = Mathf.Max(0, m.an - age), expose = Mathf.Max(0, m.ex - age), reverse = Mathf.Max(0, m.rv - age), inversion = Mathf.Max(0, m.iv - age), forge = Mathf.Max(0, m.fo - age),
                    hatch = Mathf.Max(0, m.ha - age), shroud = Mathf.Max(0, m.sh - age), shield = m.sp, anvil = new Vector3(m.ax, 0, m.az) });
                LodeRule.RestoreChem(e, Mathf.Max(0, m.mg - age), Mathf.Max(0, m.dm - age));
            }
        }
        public static bool LodeRoomSpace(MapId map, Vector3 at)
        {
            // Off the Lodestar Reaches map every point counts; on it, only points outside the
            // dungeon do.
            return map != MapId.LodestarReaches || !WorldGen.InDungeon(at);
        }
        public static bool LodeShared
        {
            get
            {
                // Sharing needs the instance, a connection, RoomPv of at least 5, the Reaches map
                // and a room that is not the depths variant; when a local player exists, it must
                // also stand outside the dungeon.
                return I && Connected && !I.roomLodestarDepths && RoomPv >= 5 && World.Map == MapId.LodestarReaches &&
                    (!Player.I || LodeRoomSpace(World.Map, Player.I.Pos));
            }
        }
        public static bool LodeHeroCrowned(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            // The local hero is crowned only while alive, not a ghost and holding Lodestar; any
            // other id defers to LodeWorld.
            if (id == MyId) return Player.I && !Player.I.dead && !Player.I.ghost && Player.I.Lodestar;
            return LodeWorld.Crowned(id);
        }
        public static int LodeHeroWeight(string id)
        {
            // Only the local id reads the live weight from Player.I; every other id, including an
            // empty one, goes to LodeWorld.
            return string.IsNullOrEmpty(id) || id != MyId || !Player.I ? LodeWorld.HeroWeight(id) : LodeRule.Weight(Player.I);
        }
        public static int DecodeLodeHeroWeight(int encoded, bool crown)
        {
            // Reverses the +1 applied in TickLode. Accepted codes are 1 (weight 0) always, 13
            // (weight 12) with a crown, and 5..10 (weights 4..9) without; anything else falls back
            // to 12 when crowned or 4 when not. Example: 7 uncrowned gives 6, while 7 crowned
            // gives 12.
            return encoded == 1 || crown && encoded == 13 || !crown && encoded >= 5 && encoded <= 10 ? encoded - 1 : crown ? 12 : 4;
        }
        public static void LodeStarfallWave(int wave, string target, int phase, Vector3 from, Vector3 at)
        {
            // Only the owner of a non-replica boss sends waves, and only for wave 1..3 with a
            // target and finite ground points; phase is clamped into 1..3 rather than rejected.
            if (!LodeShared || ReplayingLode || !Boss.I || Boss.I.Replica || Boss.I.netOwner != MyId || wave < 1 || wave > 3 ||
                string.IsNullOrEmpty(target) || !float.IsFinite(from.x) || !float.IsFinite(from.z) || !float.IsFinite(at.x) || !float.IsFinite(at.z)) return;
            I.Send(JsonUtility.ToJson(new SBossAtk { a = 47, mw = wave, tg = target, ph = Mathf.Clamp(phase, 1, 3), bx = R2(from.x), bz = R2(from.z), tx = R2(at.x), tz = R2(at.z) }));
        }
        public static void LodeStarfed(bool value)
        {
            // Only the host broadcasts this, and never during replay.
            if (!LodeShared || ReplayingLode || !IsHost) return;
            // Sent as a brazier message with a = 5, which ReceiveLodeBrazier routes to
            // Boss.LodeSetStarfed.
            I.Send(JsonUtility.ToJson(new SBossBrazier { a = 5, v = value ? 1 : 0 }));
        }
        void ReceiveLodeBrazier(Msg message)
        {
            // The replay flag keeps the boss calls from sending anything, and finally clears it
            // even if they throw.
            ReplayingLode = true;
            try { if (message.a == 5) Boss.LodeSetStarfed(message.v == 1); else if (Boss.I) Boss.I.LodeNetBrazier(message.a); }
            finally { ReplayingLode = false; }
        }
        public static void LodeMachine(int index, int value, float duration, float cooldown = 0, float pulse = 0)
        {
            // Indices 0..47 only; non-finite timings are refused.
            if (!LodeShared || ReplayingLode || index < 0 || index >= 48 ||
                !float.IsFinite(duration) || !float.IsFinite(cooldown) || !float.IsFinite(pulse)) return;
            // A later call for the same index before the next tick overwrites this entry, so only
            // the latest state is sent; the stored time lets TickLode send remaining rather than
            // original durations.
            I.lodeMachines[index] = new PendingMachine { pending = true, value = Mathf.Clamp(value, 0, 0xff), duration = Mathf.Clamp(duration, 0, 120), cooldown = Mathf.Clamp(cooldown, 0, 120), pulse = Mathf.Clamp(pulse, 0, ElyRootMax), at = Time.unscaledTime };
        }
        public static void LodePylon(int index, int delta)
        {
            // Only pylons 21..25 are tracked, stored at slots 0..4; negative deltas are refused.
            if (!LodeShared || ReplayingLode || index < 21 || index > 25 || delta < 0) return;
            int i = index - 21;
            if (delta == 0)
            {
                // Delta 0 marks a discharge. lodePylonBefore records whether no charge was queued
                // (-1) at the first discharge since the last send, and TickLode uses it to send
                // the discharge before or after the queued charge so the order is kept.
                if (!I.lodePylonDischarge[i]) I.lodePylonBefore[i] = I.lodePylonDelta[i] < 0;
                I.lodePylonDischarge[i] = true; return;
            }
            // A value of -1 means nothing is queued and counts as 0; charges add up to a cap of 6,
            // and any excess goes to LodeWorks.PylonOverflow. Example: 4 queued plus 5 stores 6
            // and overflows 3.
            int total = Mathf.Max(0, I.lodePylonDelta[i]) + delta;
            I.lodePylonDelta[i] = Mathf.Min(6, total);
            if (total > 6) LodeWorks.PylonOverflow(index, total - 6);
        }
        public static void LodeTithe(float increment)
        {
            if (!LodeShared || ReplayingLode || !float.IsFinite(increment) || increment <= 0) return;
            // Positive finite increments accumulate, capped at 1, until TickLode flushes them.
            I.lodeHeat = Mathf.Min(1, I.lodeHeat + increment);
        }
        // Queues only live local props; replayed, puppet, unknown-kind or foreign props are never sent.
        public static void LodeProp(Enemy owner, int type, Vector3 at, Vector3 dir, float length, float radius, float lifetime, int propId = 0, float power = 0f)
        {
            if (!LodeShared || ReplayingLode || !owner || owner.puppet || owner.illusion || owner.soulMode != 0 || !owner.IsLode || owner.netId <= 0 || owner.ownerId != MyId ||
                type < 0 || type > 15 || !float.IsFinite(at.x) || !float.IsFinite(at.z) || !float.IsFinite(dir.x) || !float.IsFinite(dir.z) ||
                !float.IsFinite(length) || !float.IsFinite(radius) || !float.IsFinite(lifetime) || lifetime <= 0) return;
            // The first free slot is taken; when every slot is busy the prop is dropped.
            for (int i = 0; i < I.lodeProps.Length; i++)
                if (!I.lodeProps[i].owner)
                {
                    // Length, radius and lifetime are clamped to 20, 14 and 15; power is clamped
                    // to 0..1e6, and non-finite power becomes 0.
                    I.lodeProps[i] = new PendingProp { owner = owner, type = type, propId = propId, power = float.IsFinite(power) ? Mathf.Clamp(power, 0, 1e6f) : 0,
                        at = at, dir = dir, length = Mathf.Clamp(length, 0, 20), radius = Mathf.Clamp(radius, 0, 14), until = Time.unscaledTime + Mathf.Clamp(lifetime, 0, 15) };
                    return;
                }
        }
        /// <summary>
        /// Shared token bucket that refills at 6 tokens per second of unscaled time up to 12, with
        /// each send spending one. Example: from 0 tokens, 0.25 s later there are 1.5, so one send
        /// passes and 0.5 remain.
        /// </summary>
        bool LodeToken()
        {
            float now = Time.unscaledTime;
            lodeTokens = Mathf.Min(12f, lodeTokens + Mathf.Max(0, now - lodeTokenAt) * 6f);
            lodeTokenAt = now;
            if (lodeTokens < 1) return false;
            lodeTokens -= 1; return true;
        }
        /// <summary>
        /// Limits prop sends to 4 per owner in each 1.05-second window; returns the owner's window
        /// slot, or -1 when that window is full or no slot is free.
        /// </summary>
        int LodePropWindow(int owner, float now)
        {
            int free = -1;
            for (int i = 0; i < lodePropWindows.Length; i++)
            {
                PropWindow pw = lodePropWindows[i];
                if (pw.owner == owner)
                {
                    // An expired window for this owner restarts with count 0.
                    if (now - pw.at >= 1.05f) lodePropWindows[i] = new PropWindow { owner = owner, at = now };
                    return lodePropWindows[i].count >= 4 ? -1 : i;
                }
                // The first empty or expired slot is noted in case the owner has none, and the
                // scan goes on because the owner's own slot may come later.
                if (free < 0 && (pw.owner == 0 || now - pw.at >= 1.05f)) free = i;
            }
            // A new window starts at count 0; the caller increments count only after it also gets
            // a token.
            if (free >= 0) lodePropWindows[free] = new PropWindow { owner = owner, at = now };
            return free;
        }
        /// <summary>
        /// Per-tick sender. Crown, actions, machines, pylons, props and then tithe heat are sent in
        /// that order from one token bucket, so earlier kinds get tokens first.
        /// </summary>
        void TickLode(Player p)
        {
            if (!LodeShared || !p || p.ghost) return;
            float now = Time.unscaledTime;
            // A dead hero reports weight 4.
            int w = p.dead ? 4 : LodeRule.Weight(p);
            bool crowned = !p.dead && p.Lodestar && (w == 12 || w == 0);
            // An uncrowned weight other than 0 that lies outside 4..9 is forced to 4, which keeps
            // it inside what DecodeLodeHeroWeight accepts. Example: uncrowned weight 12 is sent as
            // 4, encoded 5.
            if (!crowned && w != 0 && (w < 4 || w > 9)) w = 4;
            // Crown status is resent at most once per 1.05 seconds, and only when a token is free.
            if (now >= lodeCrownAt && LodeToken()) { Send(JsonUtility.ToJson(new SLode { k = 1, v = crowned ? 1 : 0, hw = w + 1 })); lodeCrownAt = now + 1.05f; }
            TickLodeActions(now);
            for (int i = 0; i < lodeMachines.Length; i++)
            {
                PendingMachine q = lodeMachines[i]; if (!q.pending) continue;
                if (!LodeToken()) break;
                // Timers are sent as time remaining since the call was queued, and a timed machine
                // whose duration has run out is sent with value 0. Example: a duration of 10
                // queued 4 s ago sends d 6, and cooldown and pulse shrink the same way.
                float remaining = q.duration > 0 ? Mathf.Max(0, q.duration - (now - q.at)) : 0;
                Send(JsonUtility.ToJson(new SLode { k = 0, i = i, v = q.duration > 0 && remaining <= 0 ? 0 : q.value, d = remaining, c = Mathf.Max(0, q.cooldown - (now - q.at)), np = Mathf.Max(0, q.pulse - (now - q.at)) }));
                lodeMachines[i].pending = false;
            }
            for (int i = 0; i < lodePylonDelta.Length; i++)
            {
                // A discharge that came before any queued charge is sent first.
                if (lodePylonDischarge[i] && lodePylonBefore[i])
                {
                    if (!LodeToken()) break;
                    Send(JsonUtility.ToJson(new SPylon { i = i + 21, g = 0 }));
                    lodePylonDischarge[i] = false;
                }
                // Values of 0 or more are queued charges, sent as g; the slot then returns to -1.
                if (lodePylonDelta[i] >= 0)
                {
                    if (!LodeToken()) break;
                    Send(JsonUtility.ToJson(new SPylon { i = i + 21, g = lodePylonDelta[i] }));
                    lodePylonDelta[i] = -1;
                }
                // A discharge recorded after a charge goes out after it.
                if (lodePylonDischarge[i])
                {
                    if (!LodeToken()) break;
                    Send(JsonUtility.ToJson(new SPylon { i = i + 21, g = 0 }));
                    lodePylonDischarge[i] = false;
                }
            }
            // Props are sent only while a host is known; until then they stay in their slots.
            if (!string.IsNullOrEmpty(HostId))
                for (int i = 0; i < lodeProps.Length; i++)
                {
                    PendingProp pr = lodeProps[i]; if (!pr.owner) continue;
                    // Slots whose owner became a puppet, an illusion, entered soul mode or changed
                    // owner, or whose time has passed, are cleared without sending.
                    if (pr.owner.puppet || pr.owner.illusion || pr.owner.soulMode != 0 || pr.owner.ownerId != MyId || pr.until <= now) { lodeProps[i] = new PendingProp(); continue; }
                    int win = LodePropWindow(pr.owner.netId, now);
                    // A full window skips only this prop, but a missing token ends the loop.
                    if (win < 0) continue; if (!LodeToken()) break;
                    lodePropWindows[win].count++;
                    // A fresh enemy packet for the owner goes out just before the prop message,
                    // and the single token taken above pays for both.
                    List<float> b = sendBuf; b.Clear(); PackEnemy(b, pr.owner, pr.owner.NetCodeOf(), now);
                    Send(JsonUtility.ToJson(EnemyPacket(b.ToArray(), now)));
                    Send(JsonUtility.ToJson(new SLode { k = 2, o = pr.owner.netId, i = pr.type, pi = pr.propId, pd = pr.power, x = R2(pr.at.x), z = R2(pr.at.z), a = Mathf.Atan2(pr.dir.x, pr.dir.z) * Mathf.Rad2Deg, l = pr.length, r = pr.radius, tm = pr.until - now }));
                    lodeProps[i] = new PendingProp();
                }
            if (lodeHeat >= 0.001f && now >= lodeTitheAt)
            {
                // Heat is flushed in whole thousandths at most every 0.4 s, and the rest stays
                // queued. Example: heat 0.12345 sends 0.123 and keeps 0.00045.
                float share = Mathf.Floor(lodeHeat * 1000f) / 1000f; BossHeat(share);
                lodeHeat = Mathf.Max(0, lodeHeat - share); lodeTitheAt = now + .4f;
            }
        }
        void WelcomeLode(Msg message)
        {
            // Every welcome clears the transport first, even one that is then ignored because the
            // room is not a shared Reaches room.
            ResetLodeTransport();
            LodeMsg w = message as LodeMsg;
            if (roomLodestarDepths || World.Map != MapId.LodestarReaches || RoomPv < 5 || w == null) return;
            if (Boss.I) Boss.I.LodeRoomWelcome();
            // Snapshot rows are applied in replay mode, so nothing is re-sent.
            ReplayingLode = true;
            try
            {
                LodeWorks.NetworkWelcome();
                // The prop snapshot is reset only when the welcome carries a prop list, even an
                // empty one.
                if (w.lpr != null) LodeWorld.ResetPropSnapshot();
                if (w.lw != null)
                    foreach (LodeWireState row in w.lw)
                        if (row != null) { LodeSenderId = row.id ?? ""; LodeWorks.RestoreMachine(row.i, row.v, row.d, row.c, row.np); }
                if (w.lpr != null) foreach (LodePropWire row in w.lpr) ReceiveLodeProp(row, true);
            }
            finally { ReplayingLode = false; LodeSenderId = ""; }
        }
        void ReceiveLode(Msg message)
        {
            // Messages without a sender are dropped. This client's own messages are dropped too,
            // unless pc is 1 or they are prop actions (k 2 with q above 0).
            if (!LodeShared || (message.id == MyId && (message.pc != 1 && (message.k != 2 || message.q <= 0))) || string.IsNullOrEmpty(message.id)) return;
            ReplayingLode = true; LodeSenderId = message.id;
            try
            {
                if (message.k == 0)
                {
                    // Pylons 21-25: a repeated first hit within a short window applies as zero.
                    if (message.pc == 1 && message.i >= 21 && message.i <= 25)
                    {
                        LodePylonHero = message.hr ?? "";
                        // LodeBlastRepeat is consulted only when f is 1 and s is positive, so
                        // other pylon messages neither test nor record the blast time.
                        LodeWorks.ApplyPylon(message.i, message.f == 1 && message.s > 0 && LodeBlastRepeat(message.i, 8f) ? 0 : message.s, message.d, message.c, message.f == 1, message.id);
                        // Overflow addressed to this client is applied locally.
                        if (message.to == MyId && message.ov > 0) LodeWorks.PylonOverflow(message.i, message.ov);
                    }
                    else if (staleDrain || (message.v > 0 && message.i >= 16 && message.i <= 19 && LodeBlastRepeat(message.i, 10f))) LodeWorks.RestoreMachine(message.i, message.v, message.d, message.c, message.np);
                    else { LodeWorld.OnLx(message.i, message.v, message.d); LodeWorks.NetworkTiming(message.i, message.c, message.np); }
                }
                else if (message.k == 1) LodeWorld.OnLxCrown(message.id, message.v == 1, message.hw);
                else if (message.k == 2 && (!staleDrain || message.q == 1 || message.q == 3)) ReceiveLodeProp(new LodePropWire { id = message.id, ac = message.ac, o = message.o, i = message.i, pi = message.pi, q = staleDrain && message.q == 3 ? 1 : message.q, e = message.eid, u = message.u, x = message.x, z = message.z, a = message.pi > 0 ? message.pa : message.a, l = message.l, r = message.r, tm = message.tm, pd = message.pd }, false);
            }
            finally { ReplayingLode = false; LodeSenderId = ""; LodePylonHero = ""; }
        }

        void ReceiveLodeTithe(float increment)
        {
            if (!LodeShared || !float.IsFinite(increment)) return;
            ReplayingLode = true;
            // The increment is clamped to 0..1 and scaled by the live config value lode.tithe
            // before reaching the boss.
            try { Boss.LodeAddTithe(Mathf.Clamp01(increment) * LiveConfig.F("lode.tithe", 400f, 100f, 1000f), null); }
            finally { ReplayingLode = false; }
        }

        /// <summary>
        /// Returns true when the index fired less than window seconds after its last recorded
        /// blast; otherwise it records now and returns false. The stored time is at least 0.001, so
        /// 0 keeps meaning never.
        /// </summary>
        bool LodeBlastRepeat(int index, float window)
        {
            // Out-of-range indices never count as repeats.
            if (index < 0 || index >= lodeBlastAt.Length) return false;
            float now = Time.unscaledTime;
            if (lodeBlastAt[index] > 0 && now - lodeBlastAt[index] < window) return true;
            lodeBlastAt[index] = Mathf.Max(.001f, now); return false;
        }

        /// <summary>
        /// Returns the transport to empty: counters, queues, windows and the active mob set are
        /// cleared, pylon slots go to -1, the bucket is refilled to 12 tokens and heat is zeroed;
        /// crown and tithe times of 0 let the first tick send at once.
        /// </summary>
        void ResetLodeTransport()
        {
            lodeCounters.Clear(); Array.Clear(lodeBlastAt, 0, lodeBlastAt.Length);
            Array.Clear(lodeMachines, 0, lodeMachines.Length);
            Array.Clear(lodeProps, 0, lodeProps.Length); Array.Clear(lodePropWindows, 0, lodePropWindows.Length);
            Array.Clear(lodeActions, 0, lodeActions.Length);
            lodeRuntimeActive.Clear();
            for (int i = 0; i < lodePylonDelta.Length; i++) lodePylonDelta[i] = -1;
            Array.Clear(lodePylonDischarge, 0, lodePylonDischarge.Length); Array.Clear(lodePylonBefore, 0, lodePylonBefore.Length);
            lodeTokens = 12f; lodeTokenAt = Time.unscaledTime; lodeCrownAt = lodeTitheAt = lodeHeat = 0;
            LodeWorld.ClearNetwork();
        }
        internal static bool IsLodestarDepthsRoom
        {
            // True only for a depths room that is wanted or being reconnected.
            get { return I && I.roomLodestarDepths && (I.wantRoom || Reconnecting); }
        }
        internal static bool SharedRoomSpace(MapId map, Vector3 point)
        {
            // Depths floor points also count when a depths policy is set and depths are not marked
            // unsupported.
            return LodeRoomSpace(map, point) || I && I.lodestarDepthsPolicy != 0 && !I.lodestarDepthsUnsupported && WorldGen.DepthsFloor(point);
        }
        internal static int DepthsEntryPvpPolicy
        {
            get
            {
                // Off the Reaches map the policy comes from the two global flags as 2, 1 or 0.
                if (World.Map != MapId.LodestarReaches) return DepthsPvpLossEnabled ? 2 : DepthsPvpRegionReady ? 1 : 0;
                int p = I && Connected ? Mathf.Max(0, I.lodestarDepthsPolicy) : 0;
                // Policy 2 is lowered to 1 while PvpDropLive is false.
                return p == 2 && !PvpDropLive ? 1 : p;
            }
        }
        internal static bool SharedRoomOwnsPoint(MapId map, Vector3 point)
        {
            // On the Reaches map a depths room owns only depths floor points, and any other room
            // follows LodeRoomSpace; every other map owns all points.
            return map != MapId.LodestarReaches ? true : !I || !I.roomLodestarDepths ? LodeRoomSpace(map, point) : WorldGen.DepthsFloor(point);
        }
        /// <summary>
        /// Reads one raw message and returns true only for a welcome whose ld, slRequired, dc and
        /// pvp are all 1.
        /// </summary>
        bool ReadLodestarDepthsWelcome(out string raw)
        {
            raw = TRecv();
            // With nothing received yet it keeps waiting, and disconnects once 5 seconds have
            // passed since connectT.
            if (raw == null) { if (Time.unscaledTime - connectT > 5f) Disconnect(); return false; }
            // Malformed JSON leaves welcome null and falls through to Disconnect.
            Msg welcome = null; try { welcome = JsonUtility.FromJson<Msg>(raw); } catch (ArgumentException) {}
            if (welcome != null && welcome.t == "w" && welcome.ld == 1 && welcome.slRequired == 1 && welcome.dc == 1 && welcome.pvp == 1)
            { lodestarDepthsConfirmed = true; return true; }
            // Error replies go to Handle, and the disconnect follows only when a room is wanted.
            if (welcome != null && welcome.t == "err") { Handle(raw); if (wantRoom) Disconnect(); return false; }
            Disconnect();
            // A welcome with ld 0 marks depths unsupported only when no earlier welcome confirmed
            // them.
            if (welcome != null && welcome.t == "w" && welcome.ld == 0 && !lodestarDepthsConfirmed) lodestarDepthsUnsupported = true;
            return false;
        }

        internal static void ReadAuraStamp05(string id, int enabled, int kills, int combo)
        {
            // Empty ids and this client's own id are ignored.
            if (string.IsNullOrEmpty(id) || id == MyId) return;
            // A stamp is enabled only when enabled is 1 and kills lies within 0..20000; combo is
            // clamped to 0..ChatKeep.
            auraStamps05[id] = new AuraStamp05
            {
                enabled = enabled == 1 && kills >= 0 && kills <= 20000,
                kills = Mathf.Clamp(kills, 0, 20000), combo = Mathf.Clamp(combo, 0, ChatKeep),
                heardAt = Time.unscaledTime
            };
        }
        public static bool TryAuraStamp05(string id, out AuraStamp05 stamp)
        {
            stamp = default(AuraStamp05);
            // A stamp is usable only while it is enabled and was heard less than 4 seconds ago;
            // stale entries stay until they are forgotten or cleared.
            return id != null && auraStamps05.TryGetValue(id, out stamp) && stamp.enabled &&
                Time.unscaledTime - stamp.heardAt < 4f;
        }
        internal static void ClearAuraStamps05() { auraStamps05.Clear(); }
        internal static void ForgetAuraStamp05(string id) { if (id != null) auraStamps05.Remove(id); }
        internal static int AuraStampCount05 { get { return auraStamps05.Count; } }

        public static void AddLink(string text, string url)
        {
            Chat.Add(new ChatLine { name = "", text = text, url = url, t = Time.unscaledTime, system = true });
            // Trims the oldest line once the list exceeds ChatKeep, removing one line per call.
            if (Chat.Count > ChatKeep) Chat.RemoveAt(0);
        }
    }
}
