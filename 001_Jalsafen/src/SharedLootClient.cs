/*
 * Client-side state for shared loot and party social bonuses. SharedLootPityJournal keeps a pity
 * counter bound to a server checkpoint and journals local changes by sequence number, so a later
 * server acceptance can be merged with runs the server has not yet seen. The serializable classes
 * are the wire shapes for drops, grants, claims and replies, and SharedRoomAdmission decides when
 * a shared room may simulate or bind. SocialBonusPolicy checks a signed social lease against the
 * request context and keeps its tiers and expiry on the local clock. SocialBonuses wraps one
 * policy instance with live session checks, and SocialBondAura01 draws pooled ground rings at the
 * tiers it reports.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
    // Character-durable pity is transferable in both directions. Locally
    // counted runs are journalled beneath the server-acknowledged committed
    // value: an acceptance can raise the floor without resurrecting bounty or
    // exact rolls still waiting in this sender's byte-ceilinged journal.
    public sealed class SharedLootPityJournal
    {
        /// <summary>
        /// value is the displayed counter, revision and receipt identify the server checkpoint it
        /// rests on, sequence counts local journalled changes, and acknowledged is the highest
        /// sequence already folded into a checkpoint; acknowledged only ever rises.
        /// </summary>
        int value, revision, sequence, acknowledged;
        /// <summary>
        /// The journal holds at most one assignment (sequence and value) plus one contiguous range
        /// of +1 steps after it; -1 marks an empty slot, so a new assignment discards any earlier
        /// increment range.
        /// </summary>
        int assignmentSequence = -1, assignmentValue, incrementStart = -1, incrementEnd = -1;
        string epoch = "", receipt = "";
        bool blocked;

        public int Value => value;
        public int Revision => revision;
        public string Receipt => receipt;
        public string Epoch => epoch;
        public int Sequence => sequence;
        public bool Blocked => blocked;
        /// <summary>
        /// Counts journal slots, not events: it is 0, 1 or 2 no matter how many increments the
        /// range spans.
        /// </summary>
        public int PendingRuns => (assignmentSequence >= 0 ? 1 : 0) + (incrementStart >= 0 ? 1 : 0);
        /// <summary>
        /// Saves the checkpoint identity and the local sequence reached, not the counter value
        /// itself.
        /// </summary>
        public SharedLootPitySave Capture() => new SharedLootPitySave(revision, receipt, epoch, sequence);

        /// <summary>
        /// Rebinding always drops the whole journal and restarts sequence at 0, so any unsent local
        /// runs from a previous binding are discarded.
        /// </summary>
        public void Bind(int counter, int checkpoint, string checkpointReceipt, string personalEpoch)
        {
            value = Math.Max(0, counter);
            revision = Math.Max(0, checkpoint);
            receipt = checkpointReceipt ?? "";
            epoch = personalEpoch ?? "";
            sequence = acknowledged = 0;
            assignmentSequence = incrementStart = incrementEnd = -1;
            // A negative checkpoint, an epoch that is not a 32-character lowercase hex id, or a
            // receipt that does not fit the revision (empty at revision 0, otherwise a valid id)
            // blocks every later journalled change and acceptance.
            blocked = checkpoint < 0 || !Id(epoch) || (revision == 0
                ? receipt.Length != 0
                : !Id(receipt));
        }

        // Disk preview only restores a value whose character/checkpoint binding
        // was not present. It deliberately leaves revision at 0, which preserves
        // direct live upgrades by the next authenticated login response.
        public void RestoreValue(int counter) => value = Math.Max(0, counter);

        /// <summary>
        /// Returns false only once the journal is blocked; it then stays blocked until the next
        /// Bind.
        /// </summary>
        public bool PersonalSet(int next)
        {
            next = Math.Max(0, next);
            // Without a personal epoch there is nothing to merge against, so the value is set
            // directly and no sequence is spent.
            if (epoch.Length == 0)
            {
                value = next;
                return true;
            }
            // Running out of sequence numbers blocks instead of wrapping, because a wrapped
            // sequence would compare below already acknowledged ones.
            if (blocked || sequence == int.MaxValue)
            {
                blocked = true;
                return false;
            }
            var previous = value;
            value = next;
            sequence++;
            // The previous < int.MaxValue guard keeps previous + 1 from overflowing. For example,
            // from 5, setting 6 (seq 1) then 7 (seq 2) gives the range [1,2]; setting 3 next
            // records an assignment at seq 3 and clears the range. Setting the same value again
            // also counts as an assignment.
            if (previous < int.MaxValue && next == previous + 1)
            {
                // Counting 100 -> 101 -> 102 is still two ordered events
                // inside one contiguous range, not two independent set events.
                if (incrementStart < 0) incrementStart = sequence;
                incrementEnd = sequence;
            }
            else
            {
                // An assignment replaces the earlier journal because a later merge only needs the
                // newest absolute value plus the steps counted after it.
                assignmentSequence = sequence;
                assignmentValue = next;
                incrementStart = incrementEnd = -1;
            }
            return true;
        }

        // Receipts may travel independently of accepted saves. Release only the
        // older journal prefix that this exact checkpoint accepted; newer local
        // work remains available to a later close/switch/death merge.
        public bool AcknowledgeSave(int checkpoint, string checkpointReceipt,
            string personalEpoch, int personalSequence)
        {
            // Every identity part must match exactly, and the acknowledged sequence must lie
            // between what is already released and what has been issued; a null receipt compares
            // as empty, but a null epoch does not equal an empty one.
            if (blocked || checkpoint != revision
                || (checkpointReceipt ?? "") != receipt
                || personalEpoch != epoch
                || personalSequence < acknowledged || personalSequence > sequence)
                return false;
            Trim(personalSequence);
            return true;
        }

        /// <summary>
        /// Returns false for malformed input or a conflict (the conflict also blocks); returns true
        /// for stale or duplicate checkpoints without changing the value.
        /// </summary>
        public bool Accept(int counter, int checkpoint, string checkpointReceipt,
            string personalEpoch, int personalSequence)
        {
            // Same receipt rule as Bind: checkpoint 0 must carry no receipt, any higher checkpoint
            // a 32-character lowercase hex id; an empty personal epoch is allowed and means the
            // sender had no journal to match.
            if (blocked || counter < 0 || checkpoint < 0 || personalSequence < 0
                || (checkpoint == 0 ? !string.IsNullOrEmpty(checkpointReceipt)
                    : !Id(checkpointReceipt))
                || (!string.IsNullOrEmpty(personalEpoch) && !Id(personalEpoch)))
                return false;

            // Shared server progress is never optional. A non-advancing archive
            // write cannot lower it; an uninitialized disk preview has no
            // identity and can never supply a checkpoint.
            if (checkpoint < revision) return true;
            // A repeated checkpoint carrying a different receipt means two different server states
            // claim the same revision, which cannot be reconciled, so the journal blocks.
            if (checkpoint == revision)
            {
                if ((checkpointReceipt ?? "") != receipt)
                {
                    blocked = true;
                    return false;
                }
                // A duplicate acceptance can still release the journal prefix it covers, but only
                // when it names this epoch and a sequence in range.
                if (personalEpoch == epoch && personalSequence >= acknowledged
                    && personalSequence <= sequence)
                    Trim(personalSequence);
                return true;
            }

            // An acceptance from another epoch is treated as having seen none of this journal; if
            // part of the journal is already acknowledged, that origin of 0 falls below it and
            // blocks.
            var origin = personalEpoch == epoch ? personalSequence : 0;
            if (origin > sequence || origin < acknowledged)
            {
                blocked = true;
                return false;
            }
            // If the local assignment came after what the server saw, it overrides the server
            // counter; otherwise the server counter is the base. Example: server 10, origin 2, no
            // assignment, increments [1,4]: first = 3, so merged = 10 + 2 = 12. With an assignment
            // of 50 at seq 3 and increments [4,5], merged = 50 + 2 = 52.
            var merged = assignmentSequence > origin ? (long)assignmentValue : counter;
            if (incrementStart >= 0 && origin < incrementEnd)
            {
                var first = Math.Max(incrementStart, origin + 1);
                if (first <= incrementEnd) merged += (long)incrementEnd - first + 1L;
            }
            // The sum is built in long and clamped, so a large server counter plus local steps
            // saturates at int.MaxValue instead of going negative.
            value = (int)Math.Min(int.MaxValue, merged);
            revision = checkpoint;
            receipt = checkpointReceipt;
            Trim(origin);
            return true;
        }

        /// <summary>
        /// Releases journal entries at or below the given sequence: an assignment at or before it
        /// is dropped, and an increment range is cut to start just after it or removed when fully
        /// covered.
        /// </summary>
        void Trim(int included)
        {
            if (included > acknowledged) acknowledged = included;
            if (assignmentSequence >= 0 && assignmentSequence <= included)
                assignmentSequence = -1;
            if (incrementStart >= 0)
            {
                if (included >= incrementEnd)
                    incrementStart = incrementEnd = -1;
                else if (included + 1 > incrementStart)
                    incrementStart = included + 1;
            }
        }

        /// <summary>
        /// Accepts exactly 32 characters of 0-9 and a-f; uppercase hex is rejected.
        /// </summary>
        static bool Id(string text)
        {
            if (text == null || text.Length != 32) return false;
            foreach (var c in text)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
    }

    /// <summary>
    /// Wire shape of one visible loot drop; the public fields are the serialized names.
    /// </summary>
    [Serializable]
    public sealed class SharedLootDrop
    {
        public string dropId, sourceId, sourceKind, map, mode;
        public long revision, expiresAt, policyRevision;
        public int recipientAccountId, recipientCharId, gold;
        public float x, z, pickupRadius;
        public bool eligible, playerTransfer;
        public CharSave.SItem item;
    }

    // A server result is applied even off-zone. Fields remain set only when
    // this signed context recognizes the loss for immediate hero-specific UI.
    [Serializable]
    public sealed class SharedLootGrant
    {
        public int recipientCharId, disposition, gold;
        public long revision, lr, at;
        public string grantId, dropId, sourceId, claimId, lq, data;
        public CharSave.SItem[] items;
        public CharSave.SItem collectedItem;
        public string[] removedLootIds;
        public bool playerTransfer;
    }

    /// <summary>
    /// Claim request for a drop; v defaults to 1 on each new instance.
    /// </summary>
    [Serializable]
    public sealed class SharedLootClaim
    {
        public int v = 1, charId, disposition;
        /// <summary>
        /// Kept off the serialized payload, so it only travels inside the client.
        /// </summary>
        [NonSerialized] public int ld;
        public string id, dropId, nonce, epoch, map, catalog;
    }

    [Serializable]
    public sealed class SharedLootPlayerDropRequest
    {
        public int v = 1, charId;
        [NonSerialized] public int ld;
        public string id, lootId, nonce, epoch, map, catalog;
    }

    /// <summary>
    /// One reply class carries every shared-loot message kind; the fields a message does not use
    /// keep their defaults after parsing.
    /// </summary>
    [Serializable]
    public sealed class SharedLootReply
    {
        public int v, accountId, charId, ld, pity, pityRevision;
        public long revision, baseRevision, serverNow, lr, nextRevision;
        public string t, op, nonce, epoch, map, catalog, error;
        public string claimId, claimState, lq, dropRequestId, dropTransferState;
        public string pityReceipt, pityPersonalEpoch;
        public int pityPersonalSequence;
        public string id, chestId;
        public bool ok, available, opened, accepted, hasMore, hasGap;
        public bool playerDrops, worldOnly;
        public long expiresAt;
        public SharedLootChestState[] chests;
        public SharedLootDrop[] drops;
        public string[] removed, createdDropIds;
        public string data;
        public SharedLootGrant[] grants;
    }

    [Serializable]
    public sealed class SharedLootChestState
    {
        public string chestId;
        public float x, z;
        public int level;
        public bool royal, opened;
    }

    /// <summary>
    /// Immutable snapshot of the session and room identity a shared-loot request was made under;
    /// catalog defaults to empty and ld to 0.
    /// </summary>
    public readonly struct SharedLootContext
    {
        public readonly int accountId, charId, generation, roomGeneration;
        public readonly int ld;
        public readonly string token, seat, map, nonce, epoch, catalog;

        public SharedLootContext(int account, int hero, int serial, string bearer,
            string lease, int roomSerial, string roomMap, string binding,
            string roomEpoch, string roomCatalog = "",
            int lodestarDepths = 0)
        {
            accountId = account; charId = hero; generation = serial; token = bearer;
            seat = lease; roomGeneration = roomSerial; map = roomMap;
            nonce = binding; epoch = roomEpoch; catalog = roomCatalog;
            ld = lodestarDepths;
        }
    }

    // A shared room may not bind the fresh embodiment until the server has
    // confirmed whether shared loot is in force. Carrying that requirement
    // between connection attempts keeps reconnect placeholders under the
    // same hold.
    public sealed class SharedRoomAdmission
    {
        /// <summary>
        /// token, seat and character remember the identity the waiting flag belongs to, so a change
        /// of identity clears that flag in Ready.
        /// </summary>
        string token = "", seat = "";
        int character;
        /// <summary>
        /// -1 means not yet told by the server for this connection, 0 means shared loot is off, 1
        /// means it is required.
        /// </summary>
        int lootRequirement = -1;
        bool waiting, updateRequired;

        public bool UpdateRequired => updateRequired;
        public bool Waiting => waiting;
        public bool RequiresShared => lootRequirement == 1;

        /// <summary>
        /// Each new connection attempt forgets the previous answer, so simulation stays held until
        /// Welcome arrives again.
        /// </summary>
        public void BeginConnection() => lootRequirement = -1;

        public void Welcome(int required) => lootRequirement = required != 0 ? 1 : 0;

        /// <summary>
        /// When shared loot is known to be off, nothing holds until a world has been observed;
        /// after that, and in every other case, simulation waits for a connection, shared readiness
        /// and a known requirement.
        /// </summary>
        public bool HoldSimulation(bool worldObserved, bool connected, bool sharedReady)
        {
            if (lootRequirement == 0 && !worldObserved) return false;
            return !connected || !sharedReady || lootRequirement < 0;
        }

        public bool Ready(bool guest, string bearer, int charId, string lease)
        {
            // Null bearer and lease are normalized to empty, so null and empty count as the same
            // identity.
            bearer ??= ""; lease ??= "";
            if (token != bearer || seat != lease || character != charId)
            {
                token = bearer; seat = lease; character = charId; waiting = false;
            }
            // Readiness needs a signed-in non-guest bearer, a positive character, a lease accepted
            // by SharedLootClientState.Id, no pending wait, and no update demand; updateRequired
            // is never cleared here once set.
            return !guest && bearer.Length > 0 && charId > 0 &&
                SharedLootClientState.Id(lease) && !waiting && !updateRequired;
        }

        /// <summary>
        /// Returns true when the error is one this class handles; rejoin_required is recognized but
        /// changes no state.
        /// </summary>
        public bool Reject(string error)
        {
            if (error == "rejoin_required") return true;
            if (error == "update_required") { updateRequired = true; return true; }
            if (error == "signin_required" || error == "session_pending" ||
                error == "binding_pending" || error == "verification_required")
            { waiting = true; return true; }
            return false;
        }

        /// <summary>
        /// Clears only the waiting flag; an update demand stays in force.
        /// </summary>
        public void Restored() => waiting = false;
    }

    /// <summary>
    /// Draws up to Capacity ground rings, one per player with an active social tier, using reused
    /// objects and one cached mesh per tier.
    /// </summary>
    public static class SocialBondAura01
    {
        /// <summary>
        /// Capacity bounds both the object pool and the tier range, so valid tiers are 1 through 4.
        /// </summary>
        const int Capacity = 4;
        static readonly GameObject[] pool = new GameObject[Capacity];
        static readonly MeshFilter[] filters = new MeshFilter[Capacity];
        static readonly Mesh[] tiers = new Mesh[Capacity];
        static Material material;
        static int used;

        public static int VisibleCount { get; private set; }

        public static void Tick()
        {
            // The slot count restarts every tick; slots not filled again this tick are hidden
            // below.
            used = 0;
            if (Player.I && !Player.I.dead && !Game.Traveling)
            {
                // The local player takes the first slot only when its tier is at least 1; Show
                // ignores tier 0 without using a slot.
                Show(Player.I.Pos, SocialBonuses.ActiveTier);
                foreach (var remote in Net.Remotes.Values)
                {
                    if (used >= Capacity) break;
                    if (remote && !remote.dead && !remote.Silent &&
                        SocialBonuses.TryAura(remote.id, out var tier))
                        Show(remote.Pos, tier);
                }
            }
            // Hides leftover pooled objects, including all of them while the player is missing,
            // dead or traveling.
            for (var i = used; i < Capacity; i++)
                if (pool[i]) pool[i].SetActive(false);
            VisibleCount = used;
        }

        static void Show(Vector3 position, int tier)
        {
            // Out-of-range tiers and a full pool are ignored.
            if (tier < 1 || tier > Capacity || used >= Capacity) return;
            if (!material)
            {
                var shader = Shader.Find("Jalsafen/SocialBondAura01");
                // If the shader cannot be found or is unsupported, nothing is drawn and no slot is
                // consumed; the lookup is retried on later calls.
                if (!shader || !shader.isSupported) return;
                material = new Material(shader)
                {
                    name = "Social bond ground cue",
                    hideFlags = HideFlags.HideAndDontSave
                };
            }
            // The slot is taken only after the material exists, so the pool objects are always
            // created with a valid shared material.
            var row = used++;
            if (!pool[row])
            {
                pool[row] = new GameObject("Social bond cue");
                filters[row] = pool[row].AddComponent<MeshFilter>();
                var renderer = pool[row].AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
            // Meshes are built once per tier and shared by every slot showing that tier.
            if (!tiers[tier - 1]) tiers[tier - 1] = Build(tier);
            filters[row].sharedMesh = tiers[tier - 1];
            var node = pool[row].transform;
            // The ring is placed 0.025 units above the given position.
            node.position = new Vector3(position.x, position.y + 0.025f, position.z);
            // Euler angles are in degrees, so the ring turns 3 degrees per second of unscaled time
            // and keeps turning while game time is paused or scaled.
            node.rotation = Quaternion.Euler(0f, Time.unscaledTime * 3f, 0f);
            pool[row].SetActive(true);
        }

        /// <summary>
        /// Builds a flat ring in the XZ plane: 16 arc quads between radii 0.48 and 0.515, plus one
        /// small diamond per tier at radius 0.57.
        /// </summary>
        static Mesh Build(int tier)
        {
            const int Segments = 16;
            // Four vertices and six indices per quad: 16 ring quads give 64 and 96, and each tier
            // mark adds 4 and 6; tier 3 has 76 vertices and 114 indices.
            var vertices = new Vector3[64 + tier * 4];
            var colors = new Color[vertices.Length];
            var order = new int[96 + tier * 6];
            // Tier 4 falls to the default branch and gets its own color.
            var ink = tier switch
            {
                3 => new Color(.72f, .59f, .84f, .26f),
                2 => new Color(.63f, .52f, .81f, .23f),
                1 => new Color(.55f, .48f, .72f, .2f),
                _ => new Color(.82f, .72f, .65f, .28f)
            };
            for (var s = 0; s < Segments; s++)
            {
                // Each segment covers the arc from 0.1 to 0.82 of its slot, so about 28 percent of
                // every slot is left as a gap between dashes.
                var start = (s + .1f) * Mathf.PI * 2f / Segments;
                var end = (s + .82f) * Mathf.PI * 2f / Segments;
                var v = s * 4;
                var i = s * 6;
                vertices[v] = Point(start, .48f);
                vertices[v + 1] = Point(start, .515f);
                vertices[v + 2] = Point(end, .515f);
                vertices[v + 3] = Point(end, .48f);
                Quad(order, i, v);
                for (var k = 0; k < 4; k++) colors[v + k] = ink;
            }
            // Tier marks are spaced evenly around the ring, so tier 2 places them at 0 and 180
            // degrees.
            for (var s = 0; s < tier; s++)
            {
                var angle = s * Mathf.PI * 2f / tier;
                var center = Point(angle, .57f);
                var along = Point(angle, .055f);
                // along points outward at length 0.055 and across is perpendicular at 0.027, so
                // each mark is a diamond longer in the radial direction.
                var across = Point(angle + Mathf.PI * .5f, .027f);
                var v = 64 + s * 4;
                var i = 96 + s * 6;
                vertices[v] = center + along;
                vertices[v + 1] = center + across;
                vertices[v + 2] = center - along;
                vertices[v + 3] = center - across;
                Quad(order, i, v);
                for (var k = 0; k < 4; k++)
                    colors[v + k] = new Color(ink.r, ink.g, ink.b, ink.a + .12f);
            }
            var mesh = new Mesh { name = "Social bond tier " + tier };
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.triangles = order;
            mesh.RecalculateBounds();
            // Passing true frees the CPU-side copy, so the cached mesh cannot be read or edited
            // after this point.
            mesh.UploadMeshData(true);
            return mesh;
        }

        static Vector3 Point(float angle, float radius) =>
            new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);

        /// <summary>
        /// Splits the quad v..v+3 into triangles (v, v+2, v+1) and (v, v+3, v+2); every quad in
        /// Build uses this same winding.
        /// </summary>
        static void Quad(int[] data, int at, int v)
        {
            data[at] = v; data[at + 1] = v + 2; data[at + 2] = v + 1;
            data[at + 3] = v; data[at + 4] = v + 3; data[at + 5] = v + 2;
        }
    }

    // A visual lease may carry pre-rounded display values; it may not carry the
    // exponential-speed guard. XP/power actuators consume only the discrete
    // server tiers and their exact multiplier tables.
    [Serializable]
    public sealed class SocialBonusLease
    {
        /// <summary>
        /// v must be 1, and the tiers and basis points must agree with SocialBonusPolicy's tables
        /// or the lease is rejected.
        /// </summary>
        public int v;
        public int accountId, charId, bonusTier, auraTier, xpBps, dropBps;
        public string reason, leaseId, partyId, map, seat, nonce, signature;
        public bool eligible;
        public long partyRevision, serverNowMs, issuedAtMs, expiresAtMs;
        public float xpBonus, gearBonus; // fixed decimal displays, never actuators
        public string[] peerIds;
        public int[] peerTiers;
    }

    /// <summary>
    /// Holds at most one accepted lease, bound to an account, character, token, seat and map, with
    /// an expiry on the caller's clock.
    /// </summary>
    public sealed class SocialBonusPolicy
    {
        /// <summary>
        /// A lease may live at most 15000 ms from issue to expiry.
        /// </summary>
        public const int MaxTier = 4, MaxXpBps = 800, MaxGearBps = 400, MaxLeaseMs = 15000;
        public const float MaxXpBonus = .08f, MaxGearBonus = .04f;

        int accountId, charId, auraTier, bonusTier;
        string token, seat, map, partyId;
        long revision, serverFence, issueFence;
        double deadline;
        readonly System.Collections.Generic.Dictionary<string,int> peers =
            new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Tier 4 gives 800 basis points (8%) of XP and 400 (4%) of gear; any tier outside 0-4 maps
        /// to 0.
        /// </summary>
        public static int XpBpsForTier(int tier) => tier is < 0 or > MaxTier
            ? 0 : tier * 200;
        public static int GearBpsForTier(int tier) => tier is < 0 or > MaxTier
            ? 0 : tier * 100;
        public int AccountId => accountId;
        public int CharacterId => charId;
        public string BoundMap => map;

        static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
        /// <summary>
        /// Requires a length within the bounds and no control or whitespace characters; null or
        /// empty always fails.
        /// </summary>
        static bool Bounded(string text, int min, int max)
        {
            if (string.IsNullOrEmpty(text) || text.Length < min || text.Length > max)
                return false;
            foreach (var c in text) if (char.IsControl(c) || char.IsWhiteSpace(c)) return false;
            return true;
        }
        /// <summary>
        /// Peer ids are exactly 8 lowercase hex characters.
        /// </summary>
        static bool PeerId(string id)
        {
            if (id == null || id.Length != 8) return false;
            foreach (var c in id)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        public void Clear()
        {
            accountId = charId = auraTier = bonusTier = 0;
            token = seat = map = partyId = null;
            revision = serverFence = issueFence = 0;
            deadline = 0;
            peers.Clear();
        }

        /// <summary>
        /// All comparisons are ordinal, and an empty token never matches, so a cleared policy
        /// matches no context.
        /// </summary>
        bool ContextMatches(int uid, int cid, string auth, string currentSeat, string currentMap)
        {
            return uid > 0 && cid > 0 && uid == accountId && cid == charId &&
                !string.IsNullOrEmpty(auth) &&
                string.Equals(auth, token, StringComparison.Ordinal) &&
                string.Equals(currentSeat, seat, StringComparison.Ordinal) &&
                string.Equals(currentMap, map, StringComparison.Ordinal);
        }

        /// <summary>
        /// The deadline is exclusive, and a negative or non-finite time is never current.
        /// </summary>
        public bool Current(int uid, int cid, string auth, string currentSeat,
            string currentMap, double now)
        {
            return Finite(now) && now >= 0 && now < deadline &&
                ContextMatches(uid, cid, auth, currentSeat, currentMap);
        }

        public bool Apply(SocialBonusLease lease, int uid, int cid, string auth,
            string requestSeat, string requestMap, double requestAt, double receivedAt)
        {
            // requestAt and receivedAt must be on the same clock, with arrival not earlier than
            // the request.
            if (uid <= 0 || cid <= 0 || !Bounded(auth, 1, 4096) ||
                !Bounded(requestSeat, 1, 80) || !Bounded(requestMap, 1, 80) ||
                !Finite(requestAt) || !Finite(receivedAt) ||
                requestAt < 0 || receivedAt < requestAt)
                return false;
            var same = ContextMatches(uid, cid, auth, requestSeat, requestMap);
            // A request from a different context clears the old lease right away, so a later
            // rejection in this call still leaves nothing active.
            if (!same) Clear();
            if (lease == null || lease.v != 1 || lease.accountId != uid ||
                lease.charId != cid || !string.Equals(lease.map, requestMap, StringComparison.Ordinal) ||
                !string.Equals(lease.seat, requestSeat, StringComparison.Ordinal))
                return false;
            // Within one context, a lease older by server time, by issue time, or by party
            // revision in the same party is a replay and is refused; a new party id resets the
            // revision comparison.
            if (same && (lease.serverNowMs < serverFence || lease.issuedAtMs < issueFence ||
                (string.Equals(lease.partyId, partyId, StringComparison.Ordinal) &&
                    lease.partyRevision < revision)))
                return false;
            // The bonus tier can never exceed the aura tier, the basis points must be exactly the
            // table values, and any nonzero bonus needs the eligible flag.
            if (lease.bonusTier is < 0 or > MaxTier || lease.auraTier is < 0 or > MaxTier ||
                lease.bonusTier > lease.auraTier ||
                lease.xpBps != XpBpsForTier(lease.bonusTier) ||
                lease.dropBps != GearBpsForTier(lease.bonusTier) ||
                (lease.bonusTier > 0 && !lease.eligible))
                return false;
            // The display floats must equal bps / 10000 within 1e-6, for example 600 bps must
            // arrive as 0.06, so the floats cannot carry values of their own.
            if (!Finite(lease.xpBonus) || !Finite(lease.gearBonus) ||
                Math.Abs(lease.xpBonus - lease.xpBps / 10000.0) > 1e-6 ||
                Math.Abs(lease.gearBonus - lease.dropBps / 10000.0) > 1e-6)
                return false;
            // An all-zero lease records the context and fences but leaves the deadline at 0, so
            // every tier reads 0 while replay fences still apply.
            if (lease.bonusTier == 0 && lease.auraTier == 0)
            {
                Clear();
                accountId = uid; charId = cid;
                token = auth; seat = requestSeat; map = requestMap;
                partyId = lease.partyId; revision = Math.Max(0L, lease.partyRevision);
                serverFence = Math.Max(0L, lease.serverNowMs);
                issueFence = Math.Max(0L, lease.issuedAtMs);
                return true;
            }
            // A nonzero lease must carry 1 to 3 peers with matching arrays, and its expiry must
            // come after its server time and lie within MaxLeaseMs of issue.
            if (!Bounded(lease.partyId, 8, 100) || lease.partyRevision < 1 ||
                !Bounded(lease.leaseId, 16, 128) || !Bounded(lease.signature, 32, 256) ||
                lease.issuedAtMs <= 0 || lease.serverNowMs < lease.issuedAtMs ||
                lease.expiresAtMs <= lease.serverNowMs ||
                lease.expiresAtMs - lease.issuedAtMs > MaxLeaseMs ||
                lease.peerIds == null || lease.peerTiers == null ||
                lease.peerIds.Length < 1 || lease.peerIds.Length > 3 ||
                lease.peerIds.Length != lease.peerTiers.Length)
                return false;
            var nextPeers = new System.Collections.Generic.Dictionary<string,int>(
                StringComparer.Ordinal);
            var maximum = 0;
            for (var i = 0; i < lease.peerIds.Length; i++)
            {
                var tier = lease.peerTiers[i]; var id = lease.peerIds[i];
                // Duplicate peer ids or peer tiers outside 1-4 reject the whole lease.
                if (!PeerId(id) || tier < 1 || tier > MaxTier || nextPeers.ContainsKey(id))
                    return false;
                nextPeers.Add(id, tier);
                maximum = Math.Max(maximum, tier);
            }
            // The aura tier must equal the strongest peer tier, so it can only be as high as some
            // listed peer.
            if (maximum != lease.auraTier) return false;
            // Shorten by network transit using this process's own monotonic
            // arrival clock; producer wall time is retained only as provenance.
            var remaining = (lease.expiresAtMs - lease.serverNowMs) / 1000.0 -
                (receivedAt - requestAt);
            // Example: expiry 12000 ms after server time with 0.4 s between request and arrival
            // leaves 11.6 s, so the deadline is receivedAt + 11.6; a round trip longer than the
            // lease rejects it.
            if (!Finite(remaining) || remaining <= 0 || remaining > MaxLeaseMs / 1000.0)
                return false;
            // State is committed only after every check passes, so a rejected lease never leaves a
            // partial update.
            accountId = uid; charId = cid;
            token = auth; seat = requestSeat; map = requestMap; partyId = lease.partyId;
            revision = lease.partyRevision; serverFence = lease.serverNowMs;
            issueFence = lease.issuedAtMs;
            auraTier = lease.auraTier; bonusTier = lease.bonusTier;
            deadline = receivedAt + remaining;
            peers.Clear();
            foreach (var kv in nextPeers) peers.Add(kv.Key, kv.Value);
            return true;
        }

        public int AuraTier(double now)
        {
            // Unlike Current, these getters check only the deadline, not the context, so callers
            // must check the context first.
            return !Finite(now) || now >= deadline ? 0 : auraTier;
        }
        public int BonusTier(double now)
        {
            return !Finite(now) || now >= deadline ? 0 : bonusTier;
        }
        /// <summary>
        /// Fails after expiry or for ids not listed in the lease; tier is 0 on failure.
        /// </summary>
        public bool TryPeer(string id, double now, out int tier)
        {
            tier = 0;
            return Finite(now) && now < deadline && id != null &&
                peers.TryGetValue(id, out tier);
        }
    }

    // One global static so XP award, loot roll, aura, and HUD cannot disagree
    // about which token/seat was signed by which producer.
    public static class SocialBonuses
    {
        /// <summary>
        /// The single policy instance every reader goes through.
        /// </summary>
        static readonly SocialBonusPolicy state = new SocialBonusPolicy();
        static MapId boundMap;
        static string token, seat, activityNonce;
        static int accountId, characterId;

        /// <summary>
        /// The unscaled realtime clock is used for both lease arrival and expiry checks, so game
        /// time scaling does not stretch a lease.
        /// </summary>
        static double Now => Time.realtimeSinceStartupAsDouble;

        public static void Invalidate()
        {
            state.Clear();
            activityNonce = null; seat = null; token = null;
            accountId = characterId = 0;
        }

        static bool ContextReady()
        {
            // Every read re-checks the live session, player and map against what the lease was
            // accepted for, so signing out, losing the seat, dying, choosing a class, changing map
            // or rotating the nonce zeroes all bonuses without an explicit Invalidate.
            return Online.SignedIn && Online.Account != null && !Online.Guest &&
                !Online.SeatLost && Net.Connected && Player.I && !Player.I.dead &&
                !Game.ChoosingClass && World.Map == boundMap &&
                Online.Account.id == accountId && Online.CharId == characterId &&
                !string.IsNullOrEmpty(activityNonce) &&
                string.Equals(Net.SocialActivityNonce, activityNonce, StringComparison.Ordinal) &&
                string.Equals(Online.Token, token, StringComparison.Ordinal) &&
                string.Equals(Online.Seat, seat, StringComparison.Ordinal) &&
                state.Current(accountId, characterId, token, seat, state.BoundMap, Now);
        }

        public static bool Apply(SocialBonusLease lease, int requestAccountId, int requestCharacterId,
            string requestToken, string requestSeat, string requestMap, double requestAt, string requestNonce)
        {
            // The map string is parsed case-sensitively, and IsDefined is also required because
            // Enum.TryParse accepts numeric strings that name no member.
            if (!Online.SignedIn || Online.Account == null || Online.Guest ||
                Online.SeatLost || Online.Account.id != requestAccountId ||
                Online.CharId != requestCharacterId || lease == null ||
                string.IsNullOrEmpty(requestNonce) ||
                !string.Equals(requestNonce, Net.SocialActivityNonce, StringComparison.Ordinal) ||
                !string.Equals(lease.nonce, requestNonce, StringComparison.Ordinal) ||
                !string.Equals(Online.Token, requestToken, StringComparison.Ordinal) ||
                !string.Equals(Online.Seat, requestSeat, StringComparison.Ordinal) ||
                !Enum.TryParse(requestMap, false, out MapId requestedMap) ||
                !Enum.IsDefined(typeof(MapId), requestedMap) || requestedMap != World.Map)
                return false;
            // Arrival is stamped with Now here, so requestAt must come from the same realtime
            // clock.
            if (!state.Apply(lease, requestAccountId, requestCharacterId,
                requestToken, requestSeat, requestMap, requestAt, Now))
                return false;
            // The static binding changes only after the policy has accepted the lease, so a
            // rejected lease leaves the facade's binding as it was.
            accountId = requestAccountId; characterId = requestCharacterId;
            token = requestToken; seat = requestSeat; boundMap = requestedMap;
            activityNonce = requestNonce;
            return true;
        }

        /// <summary>
        /// Net.Remotes keys are matched directly against the lease's peer ids.
        /// </summary>
        static bool VisiblePeerAtLeast(int minimum)
        {
            foreach (var kv in Net.Remotes)
            {
                var remote = kv.Value;
                if (remote && !remote.dead && !remote.Silent &&
                    state.TryPeer(kv.Key, Now, out var tier) && tier >= minimum)
                    return true;
            }
            return false;
        }

        public static int ActiveTier => ContextReady() ? state.AuraTier(Now) : 0;
        /// <summary>
        /// The bonus applies only while a live, non-silent peer with at least the bonus tier is
        /// present; for example, a tier 3 lease with only a tier 2 peer visible gives 0.
        /// </summary>
        public static int BonusTier
        {
            get
            {
                if (!ContextReady()) return 0;
                var lease = state.BonusTier(Now);
                return lease > 0 && VisiblePeerAtLeast(lease) ? lease : 0;
            }
        }
        // Exact rational values travel as integer basis points and are divided
        // by 100 only for the player-facing whole-percent label.
        public static int XpPercent => SocialBonusPolicy.XpBpsForTier(BonusTier) / 100;
        public static int GearPercent => SocialBonusPolicy.GearBpsForTier(BonusTier) / 100;
        /// <summary>
        /// Tier 3 gives 1 + 600 / 10000 = 1.06.
        /// </summary>
        public static float KillXpMultiplier =>
            1f + SocialBonusPolicy.XpBpsForTier(BonusTier) / 10000f;
        public static float NormalGearMultiplier =>
            1f + SocialBonusPolicy.GearBpsForTier(BonusTier) / 10000f;

        /// <summary>
        /// Zero and negative amounts pass through unchanged; positive amounts round to nearest and
        /// never drop below 1, so 10 XP at tier 2 gives 10.4, which rounds to 10.
        /// </summary>
        public static int CombatXp(int amount)
        {
            if (amount <= 0) return amount;
            return Mathf.Max(1, Mathf.RoundToInt(amount * KillXpMultiplier));
        }

        /// <summary>
        /// Needs a ready context, a live non-silent remote under that id, and the id listed in the
        /// current lease.
        /// </summary>
        public static bool TryAura(string remoteId, out int tier)
        {
            tier = 0;
            return ContextReady() && !string.IsNullOrEmpty(remoteId) &&
                Net.Remotes.TryGetValue(remoteId, out var remote) && remote &&
                !remote.dead && !remote.Silent &&
                state.TryPeer(remoteId, Now, out tier);
        }
    }

    /// <summary>
    /// Immutable snapshot of account, character, serial, token and seat, without the room fields
    /// that SharedLootContext carries.
    /// </summary>
    public readonly struct SocialContext
    {
        public readonly int accountId, charId, generation;
        public readonly string token, seat;
        public SocialContext(int account, int hero, int serial, string bearer, string lease)
        { accountId = account; charId = hero; generation = serial; token = bearer; seat = lease; }
    }
}
