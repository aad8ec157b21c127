/*
 * Keeps the client's view of shared loot for one bound character and one room, and checks each
 * server reply before it changes that view. Bind and EnterRoom set the identity and room keys.
 * Capture gives callers a context, and Current and CurrentRoom later compare it, so replies that
 * arrive after a rebind or a room change are refused. AcceptWorld applies snapshot or delta drop
 * lists chained by worldRevision, and BeginClaim records a single pending claim. AcceptGrants
 * applies personal grants in strict revision order through a caller callback, clearing the claim
 * and tombstoning consumed drops; drops and claims handed out are copies, so callers cannot alter
 * stored state.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Jalsafen
{
    public sealed class SharedLootClientState
    {
        /// <summary>
        /// Caps on live drops held at once, on tombstones remembered, and on grants accepted in one
        /// AcceptGrants reply.
        /// </summary>
        public const int MaxDrops = 256, MaxRemoved = 2048, MaxGrantBatch = 64;
        /// <summary>
        /// Live drops keyed by dropId; only AcceptWorld adds entries, while Consumed, LeaveRoom and
        /// a disabled EnterRoom remove them.
        /// </summary>
        private readonly Dictionary<string, SharedLootDrop> drops = new Dictionary<string, SharedLootDrop>(System.StringComparer.Ordinal);
        /// <summary>
        /// Identity string (see Immutable) for each dropId seen in this room; an entry outlives its
        /// drop while the id stays tombstoned, so a returning id with a changed source, position or
        /// item is refused.
        /// </summary>
        private readonly Dictionary<string, string> identities = new Dictionary<string, string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Tombstones of consumed drop ids; removalOrder holds the same ids oldest first so the set
        /// can be trimmed to MaxRemoved.
        /// </summary>
        private readonly HashSet<string> removed = new HashSet<string>(System.StringComparer.Ordinal);
        private readonly Queue<string> removalOrder = new Queue<string>();
        /// <summary>
        /// token and seat come from Bind; map, nonce, epoch and catalog are the room keys from
        /// EnterRoom, and LeaveRoom empties them.
        /// </summary>
        private string token = "", seat = "", map = "", nonce = "", epoch = "", catalog = "";
        /// <summary>
        /// generation rises on every effective Bind and roomGeneration on every LeaveRoom, so a
        /// captured context goes stale after either one.
        /// </summary>
        private int accountId, charId, generation, roomGeneration, ld;
        /// <summary>
        /// revision and receipt mark the last applied personal grant; worldRevision is the last
        /// applied world reply, and it stays -1 until one arrives in this room.
        /// </summary>
        private long revision, worldRevision = -1L;
        private string receipt = "";
        /// <summary>
        /// recovering means the grant ledger is behind or inconsistent; it blocks new claims until
        /// AcceptGrants reaches the server's tip.
        /// </summary>
        private bool available, worldReady, recovering;
        /// <summary>
        /// At most one claim is in flight; a matching grant, RejectClaim or Bind clears it.
        /// </summary>
        private SharedLootClaim pending;

        public int Count { get { return drops.Count; } }
        public int CachedIdentityCount { get { return identities.Count; } }
        public int TombstoneCount { get { return removed.Count; } }
        public long Revision { get { return revision; } }
        public string Receipt { get { return receipt; } }
        public long WorldRevision { get { return worldRevision; } }
        public bool Available { get { return available; } }
        /// <summary>
        /// A world counts as ready only while the room is also enabled.
        /// </summary>
        public bool WorldReady { get { return available && worldReady; } }
        public bool NeedsRecovery { get { return recovering || pending != null; } }
        public bool ReceiptRecoveryRequired { get { return recovering; } }
        public string PendingClaimId { get { return pending?.id ?? ""; } }
        public string PendingDropId { get { return pending?.dropId ?? ""; } }
        public SharedLootClaim Pending { get { return Copy(pending); } }
        /// <summary>
        /// Lazily yields a fresh copy of each live drop, in dictionary order, which is not defined.
        /// </summary>
        public IEnumerable<SharedLootDrop> Drops { get { foreach (var drop in drops.Values) yield return Copy(drop); } }

        /// <summary>
        /// Snapshot of the identity and room keys to pass back with later replies; comparing it in
        /// Current or CurrentRoom is how stale callbacks are detected.
        /// </summary>
        public SharedLootContext Capture()
        {
            return new SharedLootContext(accountId, charId, generation, token, seat, roomGeneration, map, nonce, epoch, catalog, ld);
        }

        /// <summary>
        /// Returns false and keeps all state when nothing changed. Otherwise it drops the old claim
        /// and room and restores the saved grant position, which is trusted only when consistent:
        /// revision 0 with an empty receipt, or a positive revision with a receipt in Id form. For
        /// example, savedRevision 5 with receipt "" sets recovering.
        /// </summary>
        public bool Bind(int account, int hero, string bearer, string lease, long savedRevision, string savedReceipt)
        {
            account = System.Math.Max(0, account);
            // With no account, every other identity field is forced empty, so a signed-out state
            // compares equal however it was passed in.
            hero = account > 0 ? System.Math.Max(0, hero) : 0;
            bearer = account > 0 ? bearer ?? "" : "";
            lease = account > 0 ? lease ?? "" : "";
            if (account == accountId && hero == charId && bearer == token && lease == seat) return false;
            accountId = account; charId = hero; token = bearer; seat = lease;
            generation++;
            revision = System.Math.Max(0L, savedRevision);
            receipt = savedReceipt ?? "";
            recovering = savedRevision < 0L || (revision == 0L ? receipt.Length != 0 : !Id(receipt));
            pending = null;
            // LeaveRoom also bumps roomGeneration, so contexts captured before the rebind fail
            // both Current and CurrentRoom.
            LeaveRoom();
            return true;
        }

        /// <summary>
        /// Tombstones and cached identities are cleared too, so they only guard ids within one room
        /// visit.
        /// </summary>
        public void LeaveRoom()
        {
            roomGeneration++;
            map = nonce = epoch = catalog = "";
            ld = 0;
            available = worldReady = false;
            worldRevision = -1L;
            drops.Clear(); identities.Clear(); removed.Clear(); removalOrder.Clear();
        }

        /// <summary>
        /// Also fails whenever no usable identity is bound: an account and character above zero, a
        /// non-empty token and a seat in Id form.
        /// </summary>
        public bool Current(SharedLootContext value)
        {
            return accountId > 0 && charId > 0 && token.Length > 0 && Id(seat)
                && value.accountId == accountId && value.charId == charId && value.generation == generation
                && value.token == token && value.seat == seat;
        }

        public bool CurrentRoom(SharedLootContext value)
        {
            return Current(value) && value.roomGeneration == roomGeneration && value.map == map && value.nonce == nonce
                && value.epoch == epoch && value.catalog == catalog && value.ld == ld;
        }

        /// <summary>
        /// Depth 0 is always allowed, depth 1 only in the "LodestarReaches" map, and any other
        /// value is refused. Re-entering with identical keys keeps drops, tombstones and
        /// worldRevision, so only the enabled flag changes.
        /// </summary>
        public bool EnterRoom(SharedLootContext actor, string roomMap, string binding, string roomEpoch, bool enabled,
            string roomCatalog, int lodestarDepths = 0)
        {
            if (!Current(actor) || !Map(roomMap) || !Id(binding) || !Id(roomEpoch) || !Id(roomCatalog)
                || lodestarDepths != 0 && (lodestarDepths != 1 || roomMap != "LodestarReaches")) return false;
            if (roomMap != map || binding != nonce || roomEpoch != epoch || roomCatalog != catalog || lodestarDepths != ld)
            {
                LeaveRoom();
                map = roomMap; nonce = binding; epoch = roomEpoch; catalog = roomCatalog; ld = lodestarDepths;
            }
            available = enabled;
            // Disabling keeps worldRevision, so after re-enabling, a snapshot must still carry a
            // newer revision.
            if (!enabled) { drops.Clear(); worldReady = false; }
            return true;
        }

        /// <summary>
        /// Nothing changes until every check passes; a rejected reply can at most clear worldReady.
        /// A delta ("upsert" or "remove") must chain exactly: with worldRevision 10, base 10 and
        /// revision 11 is applied, while base 9 clears worldReady, and only a snapshot can resume.
        /// </summary>
        public bool AcceptWorld(SharedLootContext context, SharedLootReply value)
        {
            // A stale reply, whose revision is not above worldRevision, is dropped without
            // touching worldReady.
            if (!CurrentRoom(context) || !available || !Envelope(value, context) || !value.ok || value.revision < 1
                || value.revision <= worldRevision || value.drops == null || value.removed == null
                || value.drops.Length > MaxDrops || value.removed.Length > MaxRemoved) return false;
            var snapshot = value.op == "snapshot";
            if (!snapshot && value.op != "upsert" && value.op != "remove") return false;
            if (!snapshot && (!worldReady || value.baseRevision != worldRevision || value.revision <= worldRevision))
            { worldReady = false; return false; }

            var upserts = new Dictionary<string, SharedLootDrop>(System.StringComparer.Ordinal);
            var removals = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var id in value.removed)
            {
                // A repeated id in the removal list rejects the whole reply.
                if (!Id(id) || !removals.Add(id)) return false;
            }
            foreach (var drop in value.drops)
            {
                // A drop may not appear twice, be removed in the same reply, or reuse a tombstoned
                // id.
                if (!ValidDrop(drop, context.map, value.serverNow) || upserts.ContainsKey(drop.dropId)
                    || removals.Contains(drop.dropId) || removed.Contains(drop.dropId)) return false;
                var identity = Immutable(drop);
                if (identities.TryGetValue(drop.dropId, out var known) && known != identity) return false;
                // The same revision is accepted as a repeat; only a lower revision is refused.
                if (drops.TryGetValue(drop.dropId, out var previous) && drop.revision < previous.revision) return false;
                upserts.Add(drop.dropId, Copy(drop));
            }
            // Projected size after the reply. For example, 250 live drops with 3 of them removed
            // and 10 new ids gives 257, which is over MaxDrops, so the reply is refused and
            // worldReady cleared.
            var count = snapshot ? upserts.Count : drops.Count;
            if (!snapshot)
            {
                foreach (var id in removals) if (drops.ContainsKey(id)) count--;
                foreach (var id in upserts.Keys) if (!drops.ContainsKey(id)) count++;
            }
            if (count > MaxDrops) { worldReady = false; return false; }
            if (snapshot)
            {
                // A snapshot replaces the whole set, so any live drop it omits is treated as
                // consumed and tombstoned.
                foreach (var id in drops.Keys) if (!upserts.ContainsKey(id)) removals.Add(id);
                drops.Clear();
            }
            // Each removed id is tombstoned, including ids the client never held.
            foreach (var id in removals) Consumed(id);
            foreach (var pair in upserts)
            {
                drops[pair.Key] = pair.Value;
                identities[pair.Key] = Immutable(pair.Value);
            }
            // The same trim as in Consumed: the oldest tombstones go first, and each one's
            // identity is forgotten unless the drop is live.
            while (removalOrder.Count > MaxRemoved)
            {
                var id = removalOrder.Dequeue();
                removed.Remove(id);
                if (!drops.ContainsKey(id)) identities.Remove(id);
            }
            worldRevision = value.revision;
            worldReady = true;
            return true;
        }

        public SharedLootDrop Get(string id)
        {
            return id != null && drops.TryGetValue(id, out var value) ? Copy(value) : null;
        }

        /// <summary>
        /// Returns null instead of a claim unless the world is ready, no recovery is needed and
        /// nothing is pending. A drop with a recipient can only be claimed by that account and
        /// character, and a gold-only drop accepts disposition 0 only. The claim copies the room
        /// keys so a later reply can be matched to it.
        /// </summary>
        public SharedLootClaim BeginClaim(SharedLootContext context, string id, string operationId, int disposition)
        {
            if (!CurrentRoom(context) || !WorldReady || recovering || pending != null || !Id(operationId)
                || disposition < 0 || disposition > 2) return null;
            if (id == null || !drops.TryGetValue(id, out var drop) || !drop.eligible
                || drop.recipientAccountId > 0 && (drop.recipientAccountId != accountId || drop.recipientCharId != charId)) return null;
            if (drop.item == null && disposition != 0) return null;
            pending = new SharedLootClaim
            {
                charId = charId, id = operationId, dropId = id, nonce = nonce, epoch = epoch,
                map = map, catalog = catalog, disposition = disposition, ld = ld
            };
            return Copy(pending);
        }

        /// <summary>
        /// Ignored for a stale context, so an old request cannot block the current binding.
        /// </summary>
        public void RequireRecovery(SharedLootContext context)
        {
            if (Current(context)) recovering = true;
        }

        /// <summary>
        /// lr and lq in the reply are the server's latest grant revision and receipt. Grants at or
        /// below the local revision are replays, and the one equal to it must carry the stored
        /// receipt; newer grants must run revision+1, +2 and so on, with distinct drops. For
        /// example, with revision 7, grants 6, 7, 8, 9 and lr 12: 6 is skipped, 7 must match the
        /// receipt, 8 and 9 are applied, and false is returned with recovering set because 9 &lt;
        /// 12.
        /// </summary>
        public bool AcceptGrants(SharedLootContext context, SharedLootReply value, System.Func<SharedLootGrant, bool> apply)
        {
            // Header failures return false without setting recovering; every failure after this
            // point does set it.
            if (!Current(context) || !ActorEnvelope(value, context) || !value.ok || value.lr < revision || value.grants == null
                || value.grants.Length > MaxGrantBatch || (value.lr == 0L && !string.IsNullOrEmpty(value.lq))
                || (value.lr > 0L && !Id(value.lq))) return false;
            var tip = revision;
            var grantIds = new HashSet<string>(System.StringComparer.Ordinal);
            var dropIds = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var grant in value.grants)
            {
                if (!ValidGrant(grant, context) || !grantIds.Add(grant.grantId))
                { recovering = true; return false; }
                if (grant.revision <= revision)
                {
                    if (grant.revision == revision && grant.grantId != receipt) { recovering = true; return false; }
                }
                else
                {
                    if (!dropIds.Add(grant.dropId)) { recovering = true; return false; }
                    // Keeps tip + 1 from overflowing.
                    if (tip == long.MaxValue || grant.revision != tip + 1L) { recovering = true; return false; }
                    tip = grant.revision;
                }
            }
            // With no grants, the stored receipt stands in for the last id, so an empty reply
            // whose lr equals revision must echo the current receipt as lq.
            var last = value.grants.Length > 0 ? value.grants[value.grants.Length - 1].grantId : receipt;
            // Reaching lr exactly requires the final grant to be the one the server names in lq.
            if (tip > value.lr || (tip == value.lr && last != value.lq)) { recovering = true; return false; }
            // Grants are committed one by one; if apply fails midway, the earlier ones stay
            // applied and revision points at the last success.
            foreach (var grant in value.grants)
            {
                if (grant.revision <= revision) continue;
                // The callback receives a copy and must return true for the grant to count.
                if (apply == null || !apply(Copy(grant))) { recovering = true; return false; }
                revision = grant.revision;
                receipt = grant.grantId;
                // Only grants without removedLootIds tombstone their drop.
                if (grant.removedLootIds == null || grant.removedLootIds.Length == 0) Consumed(grant.dropId);
                if (pending != null && pending.dropId == grant.dropId) pending = null;
            }
            // Still being behind the server's tip means more grants must be fetched, and this is
            // reported as false.
            recovering = revision < value.lr;
            return !recovering;
        }

        /// <summary>
        /// Clears the pending claim only for the server's explicit rejection of that same claim id,
        /// with an error given.
        /// </summary>
        public bool RejectClaim(SharedLootContext context, SharedLootReply reply)
        {
            if (!Current(context) || !ActorEnvelope(reply, context) || pending == null || reply.claimId != pending.id
                || reply.claimState != "rejected" || string.IsNullOrEmpty(reply.error)) return false;
            pending = null;
            return true;
        }

        /// <summary>
        /// Removes a drop, records its tombstone once and evicts the oldest tombstones past
        /// MaxRemoved; an evicted id keeps its cached identity only if the id is live.
        /// </summary>
        private void Consumed(string id)
        {
            drops.Remove(id);
            if (removed.Add(id)) removalOrder.Enqueue(id);
            while (removalOrder.Count > MaxRemoved)
            {
                var old = removalOrder.Dequeue();
                removed.Remove(old);
                if (!drops.ContainsKey(old)) identities.Remove(old);
            }
        }

        /// <summary>
        /// Checks that a reply is version 1, for this account and character, with a positive server
        /// clock and a catalog in Id form; AcceptGrants and RejectClaim use it alone, without
        /// comparing room keys.
        /// </summary>
        private static bool ActorEnvelope(SharedLootReply value, SharedLootContext context)
        {
            return value != null && value.v == 1 && value.accountId == context.accountId
                && value.charId == context.charId && value.serverNow > 0 && Id(value.catalog);
        }

        /// <summary>
        /// Adds the room keys, and the catalog must equal the room's rather than only being well
        /// formed.
        /// </summary>
        private static bool Envelope(SharedLootReply value, SharedLootContext context)
        {
            return ActorEnvelope(value, context) && value.map == context.map && value.nonce == context.nonce
                && value.epoch == context.epoch && value.catalog == context.catalog;
        }

        /// <summary>
        /// Exactly 32 characters of 0-9 and lowercase a-f; uppercase hex is refused.
        /// </summary>
        public static bool Id(string value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (var ch in value) if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) return false;
            return true;
        }
        /// <summary>
        /// Accepts 1 to 160 printable ASCII characters, with no spaces.
        /// </summary>
        private static bool Key(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 160) return false;
            foreach (var ch in value) if (ch < '!' || ch > '~') return false;
            return true;
        }
        /// <summary>
        /// Accepts 1 to 32 ASCII letters only.
        /// </summary>
        private static bool Map(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 32) return false;
            foreach (var ch in value) if ((ch < 'A' || ch > 'Z') && (ch < 'a' || ch > 'z')) return false;
            return true;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// Items flagged eq, sh, gr or gp are refused. An item needs 1 to 14 stats, with ids 0 to
        /// 16 and magnitudes up to 1,000,000, and its colour channels must lie in 0..1.
        /// </summary>
        public static bool ValidItem(CharSave.SItem value)
        {
            if (value == null || !Id(value.lootId) || string.IsNullOrEmpty(value.n) || value.n.Length > 160
                || value.slot < 0 || value.slot > 7 || value.rar < 0 || value.rar > 4 || value.ilvl < 1 || value.ilvl > 300
                || value.pow < 0 || value.fc < 0 || value.fc > 5 || value.tier < 0 || value.tier > 3 || value.k < 0
                || value.appearanceBase < 0 || value.eq || value.sh || value.gr || value.gp
                || value.st == null || value.st.Length < 1 || value.st.Length > 14) return false;
            foreach (var ch in value.n) if (char.IsControl(ch)) return false;
            foreach (var v in new[] { value.r, value.g, value.b, value.a }) if (!Finite(v) || v < 0f || v > 1f) return false;
            foreach (var stat in value.st) if (stat == null || stat.s < 0 || stat.s > 16 || !Finite(stat.v) || System.Math.Abs(stat.v) > 1000000f) return false;
            return true;
        }

        /// <summary>
        /// now is the reply's serverNow, and a drop must expire after it. Recipient account and
        /// character are set together or are both zero. A drop carries either one item whose lootId
        /// equals the dropId and no gold, or positive gold and no item.
        /// </summary>
        private static bool ValidDrop(SharedLootDrop value, string roomMap, long now)
        {
            if (value == null || !Id(value.dropId) || !Key(value.sourceId) || !Key(value.sourceKind) || value.map != roomMap
                || !SocialClientState.LootMode(value.mode) || value.revision < 1 || value.policyRevision < 1
                || value.expiresAt <= now || value.recipientAccountId < 0 || value.recipientCharId < 0
                || value.recipientAccountId == 0 != (value.recipientCharId == 0) || value.gold < 0
                || !Finite(value.x) || !Finite(value.z) || System.Math.Abs(value.x) > 4096f || System.Math.Abs(value.z) > 4096f
                || !Finite(value.pickupRadius) || value.pickupRadius < 0.5f || value.pickupRadius > 8f) return false;
            if (value.item != null)
                return value.gold == 0 && ValidItem(value.item) && value.item.lootId == value.dropId;
            return value.gold > 0;
        }

        /// <summary>
        /// Each grant is its own checkpoint: lq must equal grantId and lr its revision. Grants with
        /// removedLootIds are a separate kind: at most 8 unique ids, grantId equal to dropId,
        /// nothing collected and no claim. Any other grant needs an item or gold, and a player
        /// transfer is exactly one item at disposition 0. Disposition 0 with an item needs a
        /// collectedItem matching it by ItemKey and without one needs no valid collectedItem;
        /// dispositions 1 and 2 need gold only plus a valid collectedItem for this drop.
        /// </summary>
        private static bool ValidGrant(SharedLootGrant value, SharedLootContext context)
        {
            if (value == null || value.recipientCharId != context.charId || !Id(value.grantId) || value.lq != value.grantId
                || !Id(value.dropId) || !Key(value.sourceId) || (!string.IsNullOrEmpty(value.claimId) && !Id(value.claimId))
                || value.revision < 1 || value.lr != value.revision || value.at < 1
                || value.disposition < 0 || value.disposition > 2
                || value.gold < 0 || value.items == null || value.items.Length > 1
                || (value.data != null && value.data.Length > 1048576)) return false;
            var ids = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var item in value.items)
            {
                if (!ValidItem(item) || !ids.Add(item.lootId)) return false;
            }
            if (value.removedLootIds != null && value.removedLootIds.Length != 0)
            {
                if (value.removedLootIds.Length > 8 || value.playerTransfer || value.items.Length != 0 || value.gold != 0
                    || value.disposition != 0 || value.collectedItem != null
                    || value.grantId != value.dropId || !string.IsNullOrEmpty(value.claimId)) return false;
                foreach (var id in value.removedLootIds) if (!Id(id) || !ids.Add(id)) return false;
                return true;
            }
            if (value.items.Length == 0 && value.gold == 0 || value.playerTransfer && (value.items.Length != 1 || value.gold != 0 || value.disposition != 0)) return false;
            if (value.items.Length == 1 && value.items[0].lootId != value.dropId) return false;
            if (value.disposition == 0)
            {
                if (value.items.Length == 0) return !ValidItem(value.collectedItem);
                return ValidItem(value.collectedItem) && ItemKey(value.collectedItem) == ItemKey(value.items[0]);
            }
            return value.items.Length == 0 && value.gold > 0 && ValidItem(value.collectedItem)
                && value.collectedItem.lootId == value.dropId;
        }

        /// <summary>
        /// Joins the fields that must never change for a given dropId; revision, expiry,
        /// recipients, eligibility and pickup radius are left out, so they may change between
        /// revisions.
        /// </summary>
        private static string Immutable(SharedLootDrop value)
        {
            return value.sourceId + "|" + value.sourceKind + "|" + value.map + "|" + value.mode + "|" + value.policyRevision
                + "|" + value.gold + "|" + value.playerTransfer + "|" + Float(value.x) + "|" + Float(value.z) + "|" + ItemKey(value.item);
        }
        /// <summary>
        /// Round-trip format in the invariant culture, so equal floats give equal text under any
        /// locale.
        /// </summary>
        private static string Float(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The name is written with its length first, so "a|b" becomes 3:a|b and a pipe inside a
        /// name cannot make two items' keys coincide.
        /// </summary>
        private static string ItemKey(CharSave.SItem value)
        {
            if (value == null) return "";
            var builder = new StringBuilder();
            builder.Append(value.lootId).Append('|').Append(value.n.Length).Append(':').Append(value.n).Append('|').Append(value.slot).Append('|').Append(value.rar)
                .Append('|').Append(value.ilvl).Append('|').Append(value.pow).Append('|').Append(value.fc).Append('|').Append(value.tier).Append('|').Append(value.k)
                .Append('|').Append(value.appearanceBase).Append('|').Append(value.any).Append('|').Append(Float(value.r)).Append('|').Append(Float(value.g))
                .Append('|').Append(Float(value.b)).Append('|').Append(Float(value.a));
            foreach (var stat in value.st) builder.Append('|').Append(stat.s).Append(':').Append(Float(stat.v)).Append(':').Append(stat.imp);
            return builder.ToString();
        }

        /// <summary>
        /// Deep copy that includes each stat; it expects st to be non-null, which ValidItem ensures
        /// for stored items.
        /// </summary>
        private static CharSave.SItem Copy(CharSave.SItem value)
        {
            if (value == null) return null;
            var copy = new CharSave.SItem
            {
                n = value.n, lootId = value.lootId, slot = value.slot, rar = value.rar, ilvl = value.ilvl, pow = value.pow,
                fc = value.fc, tier = value.tier, k = value.k, appearanceBase = value.appearanceBase, any = value.any,
                r = value.r, g = value.g, b = value.b, a = value.a, st = new CharSave.SStat[value.st.Length]
            };
            for (var i = 0; i < copy.st.Length; i++)
            {
                var stat = value.st[i];
                copy.st[i] = new CharSave.SStat { s = stat.s, v = stat.v, imp = stat.imp };
            }
            return copy;
        }
        private static SharedLootDrop Copy(SharedLootDrop value)
        {
            return value == null ? null : new SharedLootDrop
            {
                dropId = value.dropId, sourceId = value.sourceId, sourceKind = value.sourceKind, map = value.map,
                mode = value.mode, revision = value.revision, expiresAt = value.expiresAt,
                policyRevision = value.policyRevision, recipientAccountId = value.recipientAccountId,
                recipientCharId = value.recipientCharId, item = Copy(value.item), gold = value.gold, x = value.x, z = value.z,
                pickupRadius = value.pickupRadius, eligible = value.eligible, playerTransfer = value.playerTransfer
            };
        }
        private static SharedLootClaim Copy(SharedLootClaim value)
        {
            return value == null ? null : new SharedLootClaim { v = value.v, charId = value.charId, disposition = value.disposition, id = value.id, dropId = value.dropId, nonce = value.nonce, epoch = value.epoch, map = value.map, catalog = value.catalog, ld = value.ld };
        }
        /// <summary>
        /// collectedItem is copied only when valid and otherwise passed on as null; removedLootIds
        /// is cloned.
        /// </summary>
        private static SharedLootGrant Copy(SharedLootGrant value)
        {
            var copy = new SharedLootGrant
            {
                recipientCharId = value.recipientCharId, grantId = value.grantId, dropId = value.dropId, sourceId = value.sourceId,
                claimId = value.claimId, disposition = value.disposition, gold = value.gold, revision = value.revision, lr = value.lr, lq = value.lq,
                at = value.at, data = value.data, collectedItem = ValidItem(value.collectedItem) ? Copy(value.collectedItem) : null,
                items = new CharSave.SItem[value.items.Length], playerTransfer = value.playerTransfer,
                removedLootIds = value.removedLootIds == null ? null : (string[])value.removedLootIds.Clone()
            };
            for (var i = 0; i < copy.items.Length; i++) copy.items[i] = Copy(value.items[i]);
            return copy;
        }
    }
}
