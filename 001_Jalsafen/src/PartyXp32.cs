/*
 * Pays the local player experience for party kills so that each killed enemy pays at most once,
 * whether the kill is local (Direct) or reported by a party member as a signal (Accept). Deaths
 * are stored by their 32-hex identity. Deaths seen before their identity are held by net id and
 * tied to the exact Enemy object, then promoted by Identity or MissingIdentity; a net id seen on
 * two different objects is quarantined. Signals whose death is not yet identified wait in pending,
 * and Drain replays them once it is known. Each entry point prunes the tables by age, and every
 * table is capped at Limit; overflow blocks remote payments for a while instead of growing.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Jalsafen
{
    // Pays party kill experience once per source: deaths are remembered by identity,
    // remote kill signals are validated and queued until the matching death is known.
    internal static class PartyXp32
    {
        /// <summary>
        /// Lifetime of unpaid deaths, unknown deaths and quarantined ids; also the length of the
        /// block after the quarantine, unknown or pending table fills.
        /// </summary>
        const double RetainSeconds = 25d;
        /// <summary>
        /// Lifetime of paid deaths and payment records; also the length of the block after the
        /// deaths table or a payment table fills.
        /// </summary>
        const double PaidSeconds = 120d;
        const int Limit = 1024;
        /// <summary>
        /// A signal may be at most 20 s old by its own server clock; against the local server
        /// estimate it may be 23 s old, and its serverNow may lead that estimate by up to 3 s.
        /// </summary>
        const long SignalMs = 20000L;
        const long ClockSkewMs = 3000L;
        /// <summary>
        /// While Now is before either value, Accept pays nothing; Direct ignores both.
        /// </summary>
        static double blockedUntil, paymentBlockedUntil;
        static double Now => Time.realtimeSinceStartupAsDouble;

        sealed class Death
        {
            public string identity;
            public object body;
            public int eid, kind, level, xp, version;
            public MapId map;
            public Vector3 position;
            public double seen;
            public bool paid, allowed;
            public float xpMul = 1f;
        }
        sealed class UnknownDeath { public Enemy retained; public Death value; }
        sealed class Pending
        {
            public PartyXpSignal32 signal;
            public object body;
            public int uid, cid;
            public double seen;
        }

        static readonly Dictionary<string, Death> deaths = new Dictionary<string, Death>(System.StringComparer.Ordinal);
        /// <summary>
        /// Deaths without an identity, keyed by net id and tied to the Enemy object that died.
        /// </summary>
        static readonly Dictionary<int, UnknownDeath> unknownDeaths = new Dictionary<int, UnknownDeath>();
        /// <summary>
        /// Net ids quarantined because two enemy objects shared them; signals for these ids are
        /// refused.
        /// </summary>
        static readonly Dictionary<int, double> ambiguous = new Dictionary<int, double>();
        /// <summary>
        /// Signals waiting for their death to be identified, keyed by the signal's sid.
        /// </summary>
        static readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>(System.StringComparer.Ordinal);
        /// <summary>
        /// Payment records keyed by scope plus identity here, or by scope plus net id in
        /// unknownPaid; Reset clears neither.
        /// </summary>
        static readonly Dictionary<string, double> paidSources = new Dictionary<string, double>(System.StringComparer.Ordinal);
        static readonly Dictionary<string, double> unknownPaid = new Dictionary<string, double>(System.StringComparer.Ordinal);
        static readonly List<string> expired = new List<string>();
        static readonly List<int> expiredIds = new List<int>();

        internal static bool Epoch(string value) => Id(value);
        // 32 lowercase hex characters
        static bool Id(string value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (char ch in value)
                if ((ch < 'a' || ch > 'f') && (ch < '0' || ch > '9')) return false;
            return true;
        }
        /// <summary>
        /// Clears death and signal tracking but keeps payment records and paymentBlockedUntil, so a
        /// source already paid still pays nothing after a reset.
        /// </summary>
        internal static void Reset()
        {
            deaths.Clear(); unknownDeaths.Clear(); ambiguous.Clear(); pending.Clear();
            expired.Clear(); expiredIds.Clear();
            blockedUntil = 0d;
        }
        static string PaymentScope
        {
            get
            {
                // When there is no signed-in account and character with positive ids, nothing is
                // recorded and Accept refuses every signal.
                if (Online.Account == null || Online.Account.id <= 0 || Online.CharId <= 0) return null;
                return Online.Account.id + ":" + Online.CharId + ":" + World.Map + ":";
            }
        }
        static bool AlreadyPaid(Death value)
        {
            string scope = PaymentScope;
            return scope != null && Id(value.identity) && paidSources.ContainsKey(scope + value.identity);
        }
        static void RecordPayment(Death value)
        {
            string scope = PaymentScope;
            if (scope == null || value.eid <= 0) return;
            bool known = Id(value.identity);
            var table = known ? paidSources : unknownPaid;
            string key = scope + (known ? value.identity : value.eid.ToString());
            // A full table still updates keys it already has but refuses new ones, and blocks
            // Accept for 120 s.
            if (table.Count < Limit || table.ContainsKey(key)) { table[key] = Now; return; }
            paymentBlockedUntil = System.Math.Max(paymentBlockedUntil, Now + PaidSeconds);
        }
        static void PruneTable(Dictionary<string, double> table, double now)
        {
            expired.Clear();
            foreach (var kv in table) if (now - kv.Value > PaidSeconds) expired.Add(kv.Key);
            foreach (var key in expired) table.Remove(key);
        }
        /// <summary>
        /// Paid deaths stay 120 s so late signals still find them paid, while unpaid ones stay 25
        /// s. Pending signals go after 20 s locally, or once the server clock puts them more than
        /// 23 s past their at.
        /// </summary>
        static void Prune()
        {
            double now = Now;
            expired.Clear(); expiredIds.Clear();
            foreach (var kv in deaths)
                if (now - kv.Value.seen > (kv.Value.paid ? PaidSeconds : RetainSeconds)) expired.Add(kv.Key);
            foreach (var key in expired) deaths.Remove(key);
            PruneTable(paidSources, now);
            PruneTable(unknownPaid, now);
            expiredIds.Clear();
            foreach (var kv in unknownDeaths)
                if (now - kv.Value.value.seen > RetainSeconds) expiredIds.Add(kv.Key);
            foreach (var id in expiredIds) unknownDeaths.Remove(id);
            expiredIds.Clear();
            foreach (var kv in ambiguous)
                if (now - kv.Value > RetainSeconds) expiredIds.Add(kv.Key);
            foreach (var id in expiredIds) ambiguous.Remove(id);
            expired.Clear();
            foreach (var kv in pending)
                if (now - kv.Value.seen > 20d || Net.PartyXpServerNow32 - kv.Value.signal.at > 23000L) expired.Add(kv.Key);
            foreach (var key in expired) pending.Remove(key);
        }
        /// <summary>
        /// Snapshot of everything needed to verify and pay later. xpMul applies the Elysium kill
        /// rule only on that map and only to its enemies.
        /// </summary>
        static Death Capture(Enemy enemy) => new Death
        {
            identity = enemy.PartyXpIdentity32, body = enemy.partyXpBody32, eid = enemy.netId, kind = (int)enemy.kind,
            level = enemy.level, xp = enemy.xpValue,
            xpMul = World.Map == MapId.Elysium && enemy.IsEly ? ElyRule.KillXpMul(enemy) : 1f,
            map = enemy.RewardSourceMap, version = enemy.EnemyRewardVersion, position = enemy.Pos, seen = Now,
            paid = enemy.partyXpPaid32, allowed = enemy.PartyXpSourceAllowed32
        };
        /// <summary>
        /// Compares the identifying fields only, not xp or version.
        /// </summary>
        static bool Same(Death value, Enemy enemy) =>
            value.eid == enemy.netId && value.kind == (int)enemy.kind && value.level == enemy.level &&
            value.identity == enemy.PartyXpIdentity32 && value.map == enemy.RewardSourceMap && value.body == enemy.partyXpBody32;
        /// <summary>
        /// Only identified deaths are stored; others are returned unchanged. A repeat of a matching
        /// death replaces the record, staying paid if either copy was paid and allowed only if both
        /// were. A mismatch disables the stored record, and the new snapshot is not stored. A full
        /// table stores nothing and blocks remote payments for 120 s.
        /// </summary>
        static Death Retain(Death value)
        {
            if (!Id(value.identity)) return value;
            if (deaths.TryGetValue(value.identity, out var known))
            {
                if (known.eid != value.eid || known.kind != value.kind || known.level != value.level ||
                    known.map != value.map || known.body != value.body)
                {
                    // conflicting identity: never pays
                    value.paid |= known.paid;
                    known.allowed = false; value.allowed = false;
                    return value;
                }
                value.paid |= known.paid;
                value.allowed &= known.allowed;
                deaths[value.identity] = value;
                return value;
            }
            if (deaths.Count >= Limit)
            {
                blockedUntil = System.Math.Max(blockedUntil, Now + PaidSeconds);
                return value;
            }
            deaths.Add(value.identity, value);
            return value;
        }
        /// <summary>
        /// A death with an identity is stored, and pending signals for its net id are replayed.
        /// Without an identity it waits as an unknown death, but only if its source is allowed.
        /// </summary>
        internal static void ObserveDeath(Enemy enemy)
        {
            if (!enemy || !Net.PartyXpReady32) return;
            Prune();
            var death = Capture(enemy);
            if (Id(death.identity)) { Retain(death); Drain(death.eid); return; }
            if (death.allowed) KeepUnknown(enemy, death);
        }
        /// <summary>
        /// When the ambiguous table is full, remote payments are blocked for 25 s instead.
        /// </summary>
        static void Quarantine(int eid)
        {
            if (ambiguous.Count < Limit || ambiguous.ContainsKey(eid)) ambiguous[eid] = Now;
            else blockedUntil = System.Math.Max(blockedUntil, Now + RetainSeconds);
            unknownDeaths.Remove(eid);
        }
        static void KeepUnknown(Enemy enemy, Death value)
        {
            if (ambiguous.ContainsKey(value.eid)) return;
            // A different object under the same net id means the id was reused before the old
            // death was identified.
            if (unknownDeaths.TryGetValue(value.eid, out var unknown) && !ReferenceEquals(unknown.retained, enemy))
            {
                Quarantine(value.eid);
                return;
            }
            if (unknownDeaths.Count >= Limit && !unknownDeaths.ContainsKey(value.eid))
            {
                blockedUntil = System.Math.Max(blockedUntil, Now + RetainSeconds);
                return;
            }
            unknownDeaths[value.eid] = new UnknownDeath { retained = enemy, value = value };
        }
        internal static void Spawned(Enemy enemy)
        {
            if (!enemy || !Net.PartyXpReady32) return;
            Prune();
            // A new enemy carrying the net id of an unidentified death makes that id ambiguous.
            if (unknownDeaths.TryGetValue(enemy.netId, out var unknown) && !ReferenceEquals(unknown.retained, enemy))
                Quarantine(enemy.netId);
        }
        /// <summary>
        /// Runs when an enemy gets its identity. A held unknown death is promoted under that
        /// identity, or else a dead or paid enemy is captured afresh; then pending signals for the
        /// net id are retried.
        /// </summary>
        internal static void Identity(Enemy enemy)
        {
            if (!enemy || !Net.PartyXpReady32 || !Id(enemy.PartyXpIdentity32)) return;
            Prune();
            if (unknownDeaths.TryGetValue(enemy.netId, out var unknown))
            {
                if (!ReferenceEquals(unknown.retained, enemy)) { Quarantine(enemy.netId); return; }
                unknown.value.identity = enemy.PartyXpIdentity32;
                unknown.value.paid |= enemy.partyXpPaid32;
                Retain(unknown.value);
                unknownDeaths.Remove(enemy.netId);
            }
            else if (enemy.dead || enemy.partyXpPaid32) Retain(Capture(enemy));
            Drain(enemy.netId);
        }
        /// <summary>
        /// Accepts an identity supplied for a net id whose death is held as unknown. The id must
        /// map to no other live enemy, and the retained enemy must not carry a different shared
        /// identity; the identity is then also written onto the retained enemy.
        /// </summary>
        internal static void MissingIdentity(int eid, string identity)
        {
            if (!Net.PartyXpReady32 || !Id(identity)) return;
            Prune();
            if (ambiguous.ContainsKey(eid) || !unknownDeaths.TryGetValue(eid, out var unknown)) return;
            if (Enemy.ByNet.TryGetValue(eid, out var live) && !ReferenceEquals(live, unknown.retained))
            {
                Quarantine(eid);
                return;
            }
            // ReferenceEquals tests the raw reference, not Unity's destroyed-object state.
            if (ReferenceEquals(unknown.retained, null) ||
                unknown.retained.activitySharedIdentity && unknown.retained.activityInstance != identity)
            {
                Quarantine(eid);
                return;
            }
            unknown.retained.activityInstance = identity;
            unknown.retained.activitySharedIdentity = true;
            unknown.value.identity = identity;
            unknown.value.paid |= unknown.retained.partyXpPaid32;
            Retain(unknown.value);
            unknownDeaths.Remove(eid);
            Drain(eid);
        }
        static void Drain(int eid)
        {
            if (pending.Count == 0) return;
            // Keys are copied first because Accept removes entries from pending. Replays pass
            // queue false, so a signal that still cannot pay is dropped rather than requeued, and
            // the body captured when it was queued must still match.
            var keys = new List<string>();
            foreach (var kv in pending) if (kv.Value.signal.eid == eid) keys.Add(kv.Key);
            foreach (var key in keys)
                if (pending.TryGetValue(key, out var p))
                {
                    pending.Remove(key);
                    Accept(p.signal, p.uid, p.cid, false, p.body);
                }
        }
        /// <summary>
        /// Pays a kill made by the local player. Returns false if the enemy or its record is
        /// already paid, or if the player is dead or at least 45 units away. Unlike Accept, it can
        /// pay without a payment scope or Net readiness, and it ignores both blocks.
        /// </summary>
        internal static bool Direct(Enemy enemy)
        {
            if (!enemy || enemy.partyXpPaid32) return false;
            var death = Capture(enemy);
            Prune();
            if (AlreadyPaid(death)) { enemy.partyXpPaid32 = true; return false; }
            bool ready = Net.PartyXpReady32;
            if (ready)
            {
                Prune();
                death = Retain(death);
                if (death.paid) { enemy.partyXpPaid32 = true; return false; }
            }
            if (!CanPay(death)) return false;
            death.paid = true;
            enemy.partyXpPaid32 = true;
            RecordPayment(death);
            // A paid death without an identity is kept as unknown, so a later identity promotes it
            // as already paid.
            if (ready && !Id(death.identity) && death.allowed) KeepUnknown(enemy, death);
            Pay(death);
            return true;
        }
        /// <summary>
        /// Validates a signal against the local epoch, map and clocks. The sid must read pxe + ":e"
        /// + eid + ":b" + body + ":u" + uid + ":c" + cid. For eid 57, uid 4 and cid 9, the text
        /// between ":e57:b" and ":u4:c9" must be 1 to 10 digits with no leading zero, parsing to a
        /// positive int.
        /// </summary>
        static bool Source(PartyXpSignal32 s, int uid, int cid)
        {
            if (s == null || !Id(s.c) || s.eid < 1 || s.level < 1 || s.level > 400 || s.kind < 0 ||
                !System.Enum.IsDefined(typeof(EnemyKind), s.kind) || s.map != World.Map.ToString() ||
                s.pxe != Net.PartyXpEpoch32 || !Epoch(s.pxe) || s.at < 1L || s.serverNow < s.at ||
                s.serverNow - s.at > SignalMs || Net.PartyXpServerNow32 - s.at > 23000L ||
                s.serverNow - Net.PartyXpServerNow32 > ClockSkewMs || string.IsNullOrEmpty(s.sid) || s.sid.Length > 180)
                return false;
            string head = s.pxe + ":e" + s.eid + ":b";
            string tail = ":u" + uid + ":c" + cid;
            if (s.sid.Length <= head.Length + tail.Length) return false;
            if (!s.sid.StartsWith(head, System.StringComparison.Ordinal) || !s.sid.EndsWith(tail, System.StringComparison.Ordinal)) return false;
            string body = s.sid.Substring(head.Length, s.sid.Length - head.Length - tail.Length);
            return body.Length > 0 && body.Length <= 10 && body[0] != '0' &&
                   int.TryParse(body, NumberStyles.None, CultureInfo.InvariantCulture, out int n) && n > 0;
        }
        /// <summary>
        /// Pays a death reported by a party member once that death is known locally with matching
        /// eid, kind, level and map. If the enemy is alive here with the same identity, a fresh
        /// snapshot is stored; otherwise the stored death is used. An unidentified but matching
        /// death only queues the signal (when queue is true), and the call returns false.
        /// </summary>
        internal static bool Accept(PartyXpSignal32 signal, int uid, int cid, bool queue = true, object expectedBody = null)
        {
            if (!Net.PartyXpReady32 || !Source(signal, uid, cid)) return false;
            Prune();
            string scope = PaymentScope;
            if (Now < blockedUntil || Now < paymentBlockedUntil || ambiguous.ContainsKey(signal.eid) || scope == null ||
                paidSources.ContainsKey(scope + signal.c) || unknownPaid.ContainsKey(scope + signal.eid)) return false;
            Death death;
            Enemy found;
            Enemy live = null;
            if (Enemy.ByNet.TryGetValue(signal.eid, out found) && found && found.PartyXpIdentity32 == signal.c)
            {
                live = found;
                death = Capture(found);
                // A stored death under this identity that differs from the live enemy means the
                // identity is in conflict.
                if (deaths.TryGetValue(signal.c, out var known) && !Same(known, found)) return false;
                death = Retain(death);
            }
            else if (!deaths.TryGetValue(signal.c, out death))
            {
                Death candidate = null;
                if (found && !Id(found.PartyXpIdentity32)) candidate = Capture(found);
                else if (unknownDeaths.TryGetValue(signal.eid, out var unknown)) candidate = unknown.value;
                if (candidate == null || !candidate.allowed || candidate.paid || candidate.kind != signal.kind ||
                    candidate.level != signal.level || candidate.map.ToString() != signal.map || !CanPay(candidate)) return false;
                // identity not known yet: hold the signal until the death is identified
                if (queue && !pending.ContainsKey(signal.sid))
                {
                    if (pending.Count >= Limit) blockedUntil = System.Math.Max(blockedUntil, Now + RetainSeconds);
                    else pending.Add(signal.sid, new Pending { signal = signal, body = candidate.body, uid = uid, cid = cid, seen = Now });
                }
                return false;
            }
            if (!death.allowed || death.eid != signal.eid || death.kind != signal.kind || death.level != signal.level ||
                death.map.ToString() != signal.map || death.paid || (live && live.partyXpPaid32) ||
                (expectedBody != null && expectedBody != death.body) || !CanPay(death)) return false;
            // Retain may have refused to store the death or started a block, so both are checked
            // again before paying.
            if (!deaths.ContainsKey(signal.c) || Now < blockedUntil) return false;
            death.paid = true;
            if (live) live.partyXpPaid32 = true;
            RecordPayment(death);
            pending.Remove(signal.sid);
            Pay(death);
            return true;
        }
        /// <summary>
        /// Only a living local player within 45 units of the death position is paid.
        /// </summary>
        static bool CanPay(Death value)
        {
            var p = Player.I;
            if (p && !p.dead) return (p.Pos - value.position).magnitude < 45f;
            return false;
        }
        static void Pay(Death value)
        {
            var p = Player.I;
            int gap = p.level - value.level;
            // Level gap multiplier: a player at 20 and an enemy at 14 (gap 6) give .2; a gap of 4
            // or 5 gives .6; 0 to 3 gives 1; an enemy 3 levels above gives 1.3, capped at 1.5 from
            // 5 levels above.
            float mul = gap > 5 ? .2f : gap > 3 ? .6f : gap < 0 ? 1f + Mathf.Min(5, -gap) * .1f : 1f;
            // At least 1 xp is paid; the rested and battle-pass bonuses are computed from this
            // scaled amount and added on top.
            int xp = Mathf.Max(1, Mathf.RoundToInt(value.xp * mul * p.StreakMul * SocialBonuses.KillXpMultiplier * WorldEvents.XpMul * value.xpMul));
            p.GainXpFromSource(xp + p.RestedBonus(xp) + BattlePassClient.CombatXpBonus(xp), value.map, value.version);
        }
    }
}
