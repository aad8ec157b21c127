/*
 * Declares the data shapes for the social layer: player profiles with an optional bond, privacy
 * preferences, a party and its invites, recent encounters, history, achievements and chat lines,
 * all gathered in one SocialState snapshot. It also declares the SocialAction request, the
 * SocialReply that can carry a full state, a single profile and a bonus lease, and SocialConfig
 * limits. The types hold only public fields and no behavior. [Serializable] lets Unity's
 * serializer read and write those public fields. Several types carry their own long revision
 * counter, so a party, the preferences and the whole state each have a separate revision number.
 */
using System;

namespace Jalsafen
{
    [Serializable]
    public sealed class SocialProfile
    {
        /// <summary>
        /// Identifies a player by account and by character, so one account can appear with
        /// different heroes, class, level and equipment depending on charId.
        /// </summary>
        public int accountId;
        public int charId;
        public string account;
        public string heroName;
        public int classId;
        public int level;
        public int rank;
        public int power;
        public long powerAt;
        public string map;
        public bool online;
        public bool away;
        public bool vip;
        public bool live;
        public bool inspectAllowed;
        public bool inspectKnown;
        public bool powerKnown;
        public int[] appearance;
        public CharSave.SItem[] equipped;
        /// <summary>
        /// A profile can carry its bond inline, while SocialState also lists bonds as a separate
        /// array keyed by accountId.
        /// </summary>
        public SocialBond bond;
    }

    [Serializable]
    public sealed class SocialPrefs
    {
        /// <summary>
        /// Inspection starts off while the three options below start on, so a SocialPrefs built in
        /// code opts in to friend requests, party invites and presence but not to inspection.
        /// </summary>
        public bool inspect;
        public bool friendRequests = true;
        public bool partyInvites = true;
        public bool presence = true;
        public long revision;
    }

    [Serializable]
    public sealed class SocialParty
    {
        public string id;
        public int leaderAccountId;
        public string status;
        public string intent;
        public string lootMode;
        public long revision;
        public long createdAt;
        public long lootPolicyRevision;
        public long lootEffectiveAt;
    }

    [Serializable]
    public sealed class SocialInvite
    {
        public string id;
        public string partyId;
        public int fromAccountId;
        public string fromAccount;
        public long partyRevision;
        public long expiresAt;
        public int memberCount;
    }

    [Serializable]
    public sealed class SocialRecent
    {
        public int accountId;
        public string account;
        public string heroName;
        public string kind;
        public string map;
        public string encounterId;
        public long at;
    }

    [Serializable]
    public sealed class SocialBond
    {
        public int accountId;
        public int tier;
        public int encounters;
        public int days;
        public int regions;
        public int types;
        public int nextEncounters;
        public int nextDays;
        public int nextRegions;
        public int nextTypes;
        public long lastAt;
    }

    [Serializable]
    public sealed class SocialHistory
    {
        public string id;
        public string kind;
        public string map;
        public string titleKey;
        public int accountId;
        public int charId;
        public int peerCharId;
        public long at;
    }

    [Serializable]
    public sealed class SocialAchievement
    {
        public string id;
        public string kind;
        public int accountId;
        public int tier;
        public long unlockedAt;
    }

    [Serializable]
    public sealed class SocialChat
    {
        public string id;
        public int accountId;
        public string account;
        public string heroName;
        public string text;
        public long at;
    }

    [Serializable]
    public sealed class SocialState
    {
        public long revision;
        public SocialPrefs prefs;
        public SocialProfile self;
        /// <summary>
        /// Friends, incoming, outgoing, blocked and muted each come as both profile arrays and
        /// plain id arrays; members has profiles only.
        /// </summary>
        public SocialProfile[] friends;
        public SocialProfile[] incoming;
        public SocialProfile[] outgoing;
        public SocialProfile[] blocked;
        public SocialProfile[] muted;
        public SocialProfile[] members;
        public int[] friendIds;
        public int[] incomingIds;
        public int[] outgoingIds;
        public int[] blockedIds;
        public int[] mutedIds;
        public SocialRecent[] recents;
        public SocialParty party;
        public SocialInvite[] partyInvites;
        public SocialBond[] bonds;
        public SocialHistory[] history;
        public SocialAchievement[] achievements;
        public SocialChat[] chat;
        /// <summary>
        /// Integer cursor for paging, separate from the long revision above.
        /// </summary>
        public int nextCursor;
    }

    [Serializable]
    public sealed class SocialAction
    {
        /// <summary>
        /// Defaults to 1 here, while SocialReply.v and SocialConfig.v have no initializer and stay
        /// 0 unless filled.
        /// </summary>
        public int v = 1;
        public int targetAccountId;
        public int charId;
        public string id;
        public string op;
        public string account;
        public string entityId;
        public string partyId;
        public string seat;
        public string text;
        public string reason;
        public string lootMode;
        /// <summary>
        /// Carries two revisions: one for the target state or party, and one for the preferences.
        /// </summary>
        public long revision;
        public long preferencesRevision;
        /// <summary>
        /// These four booleans share names with SocialPrefs but default to false here, so an action
        /// that sets only some of them sends false for the rest.
        /// </summary>
        public bool inspect;
        public bool friendRequests;
        public bool partyInvites;
        public bool presence;
    }

    [Serializable]
    public sealed class SocialReply
    {
        public int v;
        public int accountId;
        public bool ok;
        public bool replayed;
        public string error;
        public long revision;
        public long serverNow;
        public string inviteState;
        public string entityId;
        public string partyId;
        public long expiresAt;
        public long inviteBlockedUntil;
        public SocialState state;
        public SocialProfile profile;
        public SocialBonusLease bonus;
    }

    [Serializable]
    public sealed class SocialConfig
    {
        public int v;
        public int maxParty;
        public int maxFriends;
        public int pollSeconds;
        public int bonusSeconds;
        public bool available;
    }
}
