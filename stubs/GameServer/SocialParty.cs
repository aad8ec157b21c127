// Plain stand-in for the game's server (a game's server is not rebuilt): the social parties — groups of up to four
// with their invites, chat, adventure plan and loot mode — the bonds that shared groups build, and the party bonus
// leases (`/api/social/bonus`), signed with a key of this run.
using System.Security.Cryptography;
using System.Text;

namespace GameServer;

public sealed partial class Server
{
    const int MaxParty = 4;
    static readonly string[] Intents = { "explore", "rift", "boss", "help" };
    static readonly string[] LootModes = { "round_robin", "random", "free" };
    /// What each bond tier (1 to 4) asks for: shared groups, days, regions and kinds of adventure.
    static readonly int[][] BondNeeds = { new[] { 1, 1, 1, 1 }, new[] { 10, 3, 2, 1 }, new[] { 30, 7, 3, 2 }, new[] { 60, 14, 5, 3 } };

    sealed class Party
    {
        public string id; public int leader; public readonly List<int> members = new List<int>();
        public string intent = "explore", lootMode = "round_robin";
        public long revision = 1, createdAt, lootPolicyRevision = 1, lootEffectiveAt;
        public readonly List<Chat> chat = new List<Chat>();
        /// When each member last cleared the chat for itself.
        public readonly Dictionary<int, long> clearedAt = new Dictionary<int, long>();

        public object Dto() => new { id, leaderAccountId = leader, status = members.Count > 1 ? "active" : "waiting", intent, lootMode,
            revision, createdAt, lootPolicyRevision, lootEffectiveAt };

        public object[] ChatFor(int account) => chat.Where(c => c.at > clearedAt.GetValueOrDefault(account)).ToArray<object>();
    }

    /// The client's `SocialChat`.
    sealed class Chat { public string id; public int accountId; public string account; public string heroName; public string text; public long at; }

    sealed class Invite { public string id; public string partyId; public int from; public int to; public long expiresAt; }

    sealed class BondRecord { public int encounters; public readonly HashSet<string> days = new HashSet<string>(), regions = new HashSet<string>(), types = new HashSet<string>(); public long lastAt; }

    /// Where an account's hero stands in the websocket rooms: the rooms area sets it when the hero's room is ready (the
    /// activity nonce that it hands the client, the map, the hero's network id) and removes it when the hero leaves.
    internal sealed class RoomPresence { public int charId; public string map; public string nonce; public string peerId; }
    internal readonly Dictionary<int, RoomPresence> roomPresence = new Dictionary<int, RoomPresence>();

    readonly Dictionary<string, Party> parties = new Dictionary<string, Party>();
    readonly List<Invite> invites = new List<Invite>();
    readonly Dictionary<(int, int), BondRecord> bonds = new Dictionary<(int, int), BondRecord>();
    readonly byte[] leaseKey = RandomNumberGenerator.GetBytes(32);

    static string NewId(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    Party PartyOf(SocialUser s) => s.partyId != null && parties.TryGetValue(s.partyId, out var p) ? p : null;

    /// The live group invitations to the account, as the client's `SocialInvite` (call under `gate`).
    object[] InvitesTo(int id)
    {
        long now = Now;
        return invites.Where(i => i.to == id && i.expiresAt > now && parties.ContainsKey(i.partyId)).Select(i =>
        {
            var p = parties[i.partyId];
            return (object)new { i.id, i.partyId, fromAccountId = i.from, fromAccount = AccountById(i.from)?.Name ?? "", partyRevision = p.revision,
                i.expiresAt, memberCount = p.members.Count };
        }).ToArray();
    }

    /// Party actions of the caller (call under `gate`).
    object ApplyParty(Account a, SocialUser s, SocialAction act)
    {
        var party = PartyOf(s);
        switch (act.op)
        {
            case "party_create":
                if (party != null) throw new Refusal("already_in_party", 409);
                return new { partyId = NewParty(a, s).id };
            case "party_invite":
            {
                var t = Target(a, act);
                var ts = Social(t.Id);
                if (party != null || !string.IsNullOrEmpty(act.partyId)) Current(party, act);
                if (Blocked(a.Id, t.Id) || !ts.partyInvites || party?.members.Count >= MaxParty) throw new Refusal("forbidden", 403);
                if (ts.invitesBlockedUntil.GetValueOrDefault(a.Id) > Now) throw new Refusal("invite_blocked", 429);
                if (party != null && party.members.Contains(t.Id)) return new { inviteState = "already_member", partyId = party.id };
                var pending = invites.Find(i => i.partyId == party?.id && i.to == t.Id && i.expiresAt > Now);
                if (pending != null) return new { inviteState = "pending", entityId = pending.id, partyId = party.id, pending.expiresAt };
                if (ts.partyId != null) throw new Refusal("already_in_party", 409);
                // An invitation from one in no group starts its group, waiting for its first companion.
                var p = party ?? NewParty(a, s);
                var invite = new Invite { id = NewId(8), partyId = p.id, from = a.Id, to = t.Id, expiresAt = Now + 300_000 };
                invites.Add(invite);
                return new { inviteState = "sent", entityId = invite.id, partyId = p.id, invite.expiresAt };
            }
            case "party_accept":
            {
                var invite = invites.Find(i => i.id == act.entityId && i.to == a.Id && i.expiresAt > Now && parties.ContainsKey(i.partyId));
                if (invite == null) throw new Refusal("not_found", 404);
                if (party != null) throw new Refusal("already_in_party", 409);
                var p = parties[invite.partyId];
                // Accepted on the group as the invitation showed it: a group that changed since, or filled, is refused.
                if (act.revision != p.revision) throw new Refusal("stale_revision", 409);
                if (p.members.Count >= MaxParty) throw new Refusal("conflict", 409);
                if (p.members.Any(m => Blocked(m, a.Id))) throw new Refusal("forbidden", 403);
                invites.RemoveAll(i => i.to == a.Id && i.partyId == p.id);
                var hero = Playing(a);
                foreach (int m in p.members) Encounter(a.Id, m, hero?.map ?? "LumenVale", "party");
                p.members.Add(a.Id); p.revision++;
                s.partyId = p.id;
                return new { partyId = p.id };
            }
            case "party_reject":
            {
                var invite = invites.Find(i => i.id == act.entityId && i.to == a.Id);
                if (invite == null) throw new Refusal("not_found", 404);
                invites.Remove(invite);
                // A second invitation declined from the same player within the hour blocks its invitations for an hour.
                long until = 0;
                if (Now - s.declinedAt.GetValueOrDefault(invite.from, long.MinValue / 2) < 3_600_000) s.invitesBlockedUntil[invite.from] = until = Now + 3_600_000;
                s.declinedAt[invite.from] = Now;
                return new { inviteBlockedUntil = until };
            }
            case "party_leave":
            {
                if (party == null) throw new Refusal("not_found", 404);
                party.members.Remove(a.Id); s.partyId = null; party.clearedAt.Remove(a.Id);
                if (party.members.Count == 0) { parties.Remove(party.id); invites.RemoveAll(i => i.partyId == party.id); }
                else { if (party.leader == a.Id) party.leader = party.members[0]; party.revision++; }
                return null;
            }
            case "party_chat":
            {
                if (party == null) throw new Refusal("not_found", 404);
                string text = (act.text ?? "").Trim();
                if (text.Length == 0 || text.Length > 240) throw new Refusal("bad_request", 400);
                party.chat.Add(new Chat { id = NewId(8), accountId = a.Id, account = a.Name, heroName = Playing(a)?.name ?? "", text = text, at = Now });
                if (party.chat.Count > 50) party.chat.RemoveAt(0);
                return null;
            }
            case "chat_clear":
                if (party == null) throw new Refusal("not_found", 404);
                party.clearedAt[a.Id] = Now;
                return null;
            case "party_intent":
            {
                var p = Leading(a, Current(party, act));
                if (!Intents.Contains(act.text)) throw new Refusal("bad_request", 400);
                p.intent = act.text; p.revision++;
                return null;
            }
            case "party_loot_mode":
            {
                var p = Leading(a, Current(party, act));
                if (!LootModes.Contains(act.lootMode)) throw new Refusal("bad_request", 400);
                p.lootMode = act.lootMode; p.revision++; p.lootPolicyRevision++; p.lootEffectiveAt = Now;
                return null;
            }
        }
        throw new Refusal("bad_request", 400);
    }

    Party NewParty(Account a, SocialUser s)
    {
        var party = new Party { id = NewId(8), leader = a.Id, createdAt = Now, lootEffectiveAt = Now };
        party.members.Add(a.Id);
        parties[party.id] = party; s.partyId = party.id;
        return party;
    }

    /// The caller's group as the action saw it: refused when it is in none, or the group changed since.
    static Party Current(Party party, SocialAction act)
    {
        if (party == null) throw string.IsNullOrEmpty(act.partyId) ? new Refusal("not_found", 404) : new Refusal("stale_revision", 409);
        if (act.partyId != party.id || act.revision != party.revision) throw new Refusal("stale_revision", 409);
        return party;
    }

    static Party Leading(Account a, Party party) => party.leader == a.Id ? party : throw new Refusal("forbidden", 403);

    /// Two accounts shared a group on `map` (call under `gate`).
    void Encounter(int a, int b, string map, string kind)
    {
        var key = (Math.Min(a, b), Math.Max(a, b));
        if (!bonds.TryGetValue(key, out var bond)) bonds[key] = bond = new BondRecord();
        bond.encounters++; bond.days.Add(DateTime.UtcNow.ToString("yyyy-MM-dd")); bond.regions.Add(map); bond.types.Add(kind);
        bond.lastAt = Now;
    }

    static int Tier(BondRecord b)
    {
        if (b == null) return 0;
        int tier = 0;
        while (tier < 4 && b.encounters >= BondNeeds[tier][0] && b.days.Count >= BondNeeds[tier][1] && b.regions.Count >= BondNeeds[tier][2] &&
            b.types.Count >= BondNeeds[tier][3]) tier++;
        return tier;
    }

    /// The client's `SocialBond` of `viewer` with `other` (call under `gate`).
    object Bond(int viewer, int other)
    {
        bonds.TryGetValue((Math.Min(viewer, other), Math.Max(viewer, other)), out var b);
        int tier = Tier(b);
        int[] next = tier < 4 ? BondNeeds[tier] : new int[4];
        return new { accountId = other, tier, encounters = b?.encounters ?? 0, days = b?.days.Count ?? 0, regions = b?.regions.Count ?? 0,
            types = b?.types.Count ?? 0, nextEncounters = next[0], nextDays = next[1], nextRegions = next[2], nextTypes = next[3], lastAt = b?.lastAt ?? 0 };
    }

    List<object> BondsOf(int id) => bonds.Where(kv => kv.Key.Item1 == id || kv.Key.Item2 == id)
        .OrderByDescending(kv => kv.Value.lastAt).Select(kv => Bond(id, kv.Key.Item1 == id ? kv.Key.Item2 : kv.Key.Item1)).ToList();

    /// The party bonus lease of the caller's hero: the bond tier of each group member that stands in the same room
    /// (the aura), and the best of those who are also its friends with activity there too (the bonus); a zero lease
    /// when its own activity nonce is not the one its room handed it (call under `gate`).
    object Lease(Account a, int charId, string seat, string nonce)
    {
        var s = Social(a.Id);
        var party = PartyOf(s);
        roomPresence.TryGetValue(a.Id, out var here);
        bool active = here != null && here.charId == charId && nonce.Length > 0 && here.nonce == nonce;
        var peers = new List<(string id, int tier, bool friend)>();
        if (active && party != null)
            foreach (int m in party.members.Where(m => m != a.Id))
                if (roomPresence.TryGetValue(m, out var there) && there.map == here.map && !string.IsNullOrEmpty(there.nonce) && !string.IsNullOrEmpty(there.peerId))
                {
                    bonds.TryGetValue((Math.Min(a.Id, m), Math.Max(a.Id, m)), out var b);
                    int tier = Tier(b);
                    if (tier > 0) peers.Add((there.peerId, tier, s.friends.Contains(m) && Social(m).friends.Contains(a.Id)));
                }
        peers = peers.OrderByDescending(p => p.tier).Take(3).ToList();
        int aura = peers.Count > 0 ? peers.Max(p => p.tier) : 0;
        int bonus = peers.Where(p => p.friend).Select(p => p.tier).DefaultIfEmpty(0).Max();
        long now = Now;
        var lease = new Dictionary<string, object>
        {
            ["v"] = 1, ["accountId"] = a.Id, ["charId"] = charId, ["bonusTier"] = bonus, ["auraTier"] = aura,
            ["xpBps"] = bonus * 200, ["dropBps"] = bonus * 100, ["xpBonus"] = bonus * 200 / 10000f, ["gearBonus"] = bonus * 100 / 10000f,
            ["reason"] = !active ? "no_activity" : party == null ? "no_party" : aura == 0 ? "no_companion" : bonus == 0 ? "not_friends" : "bond",
            ["eligible"] = bonus > 0, ["leaseId"] = NewId(16), ["partyId"] = party?.id ?? "", ["partyRevision"] = party?.revision ?? 0,
            ["map"] = here?.map ?? Playing(a)?.map ?? "", ["seat"] = seat, ["nonce"] = nonce,
            ["serverNowMs"] = now, ["issuedAtMs"] = now, ["expiresAtMs"] = now + 12_000,
            ["peerIds"] = peers.Select(p => p.id).ToArray(), ["peerTiers"] = peers.Select(p => p.tier).ToArray(),
        };
        string signed = string.Join("|", lease.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv =>
            kv.Key + "=" + (kv.Value is Array arr ? string.Join(",", arr.Cast<object>()) : Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture))));
        lease["signature"] = Convert.ToHexString(HMACSHA256.HashData(leaseKey, Encoding.UTF8.GetBytes(signed))).ToLowerInvariant();
        return lease;
    }
}
