/*
 * Keeps the client's current account binding and uses it to reject stale or out-of-order
 * social-state responses. Call Capture before a request, then Current or Accept on the reply: any
 * effective Bind bumps the generation and resets the revision, so replies captured under an
 * earlier binding fail. The static helpers check server social state for internal consistency,
 * build and confirm preference updates, clean up handles and clamp page indexes.
 */
using System;

namespace Jalsafen
{
    public sealed class SocialClientState
    {
        int accountId;
        int charId;
        /// <summary>
        /// Incremented on every binding change, so a context captured earlier fails Current even if
        /// the same account later binds again.
        /// </summary>
        int generation;
        string token;
        string seat;
        /// <summary>
        /// -1 means no revision has been accepted yet under the current binding.
        /// </summary>
        long revision = -1L;

        public int AccountId => accountId;
        public long Revision => revision;

        public SocialContext Capture() { return new SocialContext(accountId, charId, generation, token, seat); }

        /// <summary>
        /// Returns false and leaves the generation untouched when the normalized values match the
        /// current binding. A non-positive account clears everything: Bind(-5, 7, "x", "y") stores
        /// (0, 0, "", "").
        /// </summary>
        public bool Bind(int account, int hero, string bearer, string lease)
        {
            account = Math.Max(0, account);
            hero = account > 0 ? Math.Max(0, hero) : 0;
            bearer = account > 0 ? bearer ?? "" : "";
            lease = account > 0 ? lease ?? "" : "";
            if (account == accountId && hero == charId && bearer == token && lease == seat) return false;
            accountId = account; charId = hero; token = bearer; seat = lease;
            generation++; revision = -1L;
            return true;
        }
        public bool Current(SocialContext context)
        {
            // An unbound state (accountId 0) never matches any context.
            return accountId > 0 && context.accountId == accountId && context.charId == charId && context.generation == generation && context.token == token && context.seat == seat;
        }
        public bool Accept(SocialContext context, long value)
        {
            // An equal revision is still accepted: with revision 5, the value 5 passes and 4 is
            // rejected.
            if (!Current(context) || value < 0L || value < revision) return false;
            revision = value; return true;
        }

        public static SocialAction PreferencesAction(SocialPrefs current, SocialPrefs choices)
        {
            // The server's current revision is sent as the base, so there is no action until valid
            // canonical preferences exist.
            if (current == null || current.revision < 1L || choices == null) return null;
            return new SocialAction {
                op="settings", preferencesRevision=current.revision, inspect=choices.inspect,
                friendRequests=choices.friendRequests, partyInvites=choices.partyInvites,
                presence=choices.presence
            };
        }
        public static bool PreferencesConfirmed(SocialPrefs canonical, SocialAction request)
        {
            // Confirmed only when the server has moved past the base revision and every field
            // matches the requested values.
            return canonical != null && request != null && request.op == "settings" &&
                canonical.revision > request.preferencesRevision &&
                canonical.inspect == request.inspect &&
                canonical.friendRequests == request.friendRequests &&
                canonical.partyInvites == request.partyInvites &&
                canonical.presence == request.presence;
        }

        public static bool CanonicalState(SocialState value, int actor)
        {
            // The actor must be the state's own account, and both the state and its preferences
            // need a positive revision.
            if (actor <= 0 || value == null || value.revision < 1L || value.self == null ||
                value.self.accountId != actor || value.prefs == null || value.prefs.revision < 1L) return false;
            // Friend, blocked and muted lists allow up to 100 ids; incoming and outgoing requests
            // allow up to 30.
            if (!Index(value.friendIds,100,actor) || !Index(value.incomingIds,30,actor) ||
                !Index(value.outgoingIds,30,actor) || !Index(value.blockedIds,100,actor) ||
                !Index(value.mutedIds,100,actor)) return false;
            // Each profile must appear in its id list, but an id without a profile is allowed.
            if (!Listed(value.friends,value.friendIds) || !Listed(value.incoming,value.incomingIds) ||
                !Listed(value.outgoing,value.outgoingIds) || !Listed(value.blocked,value.blockedIds) ||
                !Listed(value.muted,value.mutedIds)) return false;
            // A party with an id needs 1 to 4 members, and the actor must be one of them.
            if (value.party != null && !string.IsNullOrEmpty(value.party.id)) {
                if (value.party.revision < 1L || (value.party.status != "waiting" && value.party.status != "active") ||
                    value.members == null || value.members.Length < 1 || value.members.Length > 4) return false;
                bool selfListed = false;
                foreach (SocialProfile profile in value.members) {
                    if (profile != null && profile.accountId == actor) selfListed = true;
                }
                if (!selfListed) return false;
            }
            return true;
        }
        public static bool Contains(int[] ids, int account)
        {
            if (account <= 0 || ids == null) return false;
            foreach (int known in ids) if (known == account) return true;
            return false;
        }
        public static bool LootMode(string value)
        {
            return value == "round_robin" || value == "random" || value == "free";
        }
        public static SocialBond DirectedBond(SocialProfile profile)
        {
            // The bond is returned only when it refers to the profile's own account.
            if (profile == null || profile.accountId <= 0 || profile.bond == null ||
                profile.bond.accountId != profile.accountId) return null;
            return profile.bond;
        }
        public static bool ExplicitInspectionDenied(SocialState state, int account)
        {
            if (state == null || account <= 0) return false;
            // Only an explicit known denial counts; if the inspect setting is unknown, the result
            // is not true.
            if (state.self?.accountId==account && state.self.inspectKnown && !state.self.inspectAllowed) return true;
            SocialProfile[][] groups = new SocialProfile[][] { state.friends, state.incoming,
                state.outgoing, state.members, state.blocked, state.muted };
            foreach (SocialProfile[] values in groups) {
                if (values == null) continue;
                foreach (SocialProfile profile in values)
                    if (profile != null && profile.accountId == account &&
                        profile.inspectKnown && !profile.inspectAllowed) return true;
            }
            return false;
        }
        static bool Index(int[] ids,int max,int actor)
        {
            // Rejects null, oversized lists, non-positive ids, the actor's own id and duplicates.
            // The duplicate check compares pairs, which is quadratic in the list size.
            if (ids==null || ids.Length>max) return false;
            for (int i=0;i<ids.Length;i++) {
                if (ids[i]<=0 || ids[i]==actor) return false;
                for (int j=0;j<i;j++) if (ids[i]==ids[j]) return false;
            }
            return true;
        }
        static bool Listed(SocialProfile[] profiles,int[] ids)
        {
            // A null array fails, but an empty array passes.
            if (profiles==null) return false;
            foreach (SocialProfile profile in profiles)
                if (profile==null || !Contains(ids,profile.accountId)) return false;
            return true;
        }

        public static string Handle(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            // The 64-character limit applies after trimming, and any invalid handle becomes "".
            value=value.Trim(); if (value.Length>64) return "";
            foreach (char c in value)
                if (char.IsControl(c) || c=='/' || c=='\\' || c=='?' || c=='#') return "";
            return value;
        }
        public static int PageCount(int count,int pageSize)
        {
            if (pageSize<=0) throw new ArgumentOutOfRangeException(nameof(pageSize));
            // This is ceiling division with a minimum of one page. A negative count counts as 0,
            // and count 25 with page size 10 gives (25+9)/10 = 3.
            return Math.Max(1,(Math.Max(0,count)+pageSize-1)/pageSize);
        }
        public static int Page(int index,int count,int pageSize)
        {
            // Clamps into [0, pages-1]: index 7 with count 25 and size 10 gives 2.
            return Math.Min(Math.Max(0,index),PageCount(count,pageSize)-1);
        }
    }
}
