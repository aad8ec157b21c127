using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Only a limited number of enemies may be actively closing to attack at once, so nobody gets swarmed / blocked.
    // Bosses, rares, puppets and totems are exempt.
    public static class AttackTokens
    {
        /// <summary>
        /// A lease marks one enemy as an active attacker until the time in until; ranged and melee
        /// are counted against separate caps.
        /// </summary>
        struct Lease { public Enemy e; public float until; public bool ranged; }
        readonly static List<Lease> leases = new List<Lease>();
        struct HeavyLease { public Enemy e; public float until; }
        readonly static List<HeavyLease> heavies = new List<HeavyLease>();
        static bool Ranged(Enemy e) => e.def.arch == Archetype.Ranged || e.def.arch == Archetype.Support;
        static bool Exempt(Enemy e) => e.rare || e.isBoss || e.puppet || e.def.arch == Archetype.Totem;
        // max concurrent attackers — scales with the player's level and their party, so a group can actually be engaged
        static int Cap(bool ranged)
        {
            int pl = Player.I ? Player.I.level : 1;
            // Example: a level 25 player with two remote party members gets 3 + 2 = 5 melee slots
            // and 3 + 2 = 5 ranged slots.
            int byLevel = ranged ? (pl < 10 ? 2 : 3) : (pl < 10 ? 2 : pl < 40 ? 3 : 4);
            return byLevel + Mathf.Min(3, Net.Remotes.Count);
        }
        static void Prune()
        {
            float now = Time.time;
            for (int i = leases.Count - 1; i >= 0; i--)
                if (!leases[i].e || leases[i].e.dead || now > leases[i].until) leases.RemoveAt(i);
        }
        public static bool Free(Enemy e)
        {
            if (Exempt(e)) return true;
            Prune();
            bool ranged = Ranged(e);
            int active = 0;
            foreach (var l in leases)
            {
                // An enemy that already holds a lease keeps it even when the cap is full, so it is
                // never pushed off mid-approach.
                if (l.e == e) return true; // already holds one
                if (l.ranged == ranged) active++;
            }
            // An elite may take one slot beyond the cap.
            return active < Cap(ranged) + (e.elite ? 1 : 0);
        }
        public static void Take(Enemy e)
        {
            if (Exempt(e)) return;
            // Any old lease of this enemy is dropped first, so each enemy counts at most once.
            for (int i = leases.Count - 1; i >= 0; i--) if (leases[i].e == e) leases.RemoveAt(i);
            bool ranged = Ranged(e);
            // Melee leases last longer than ranged ones; callers must keep calling Take to stay in
            // the count.
            leases.Add(new Lease { e = e, until = Time.time + (ranged ? 1.1f : 1.35f), ranged = ranged });
        }
        public static void Clear() { leases.Clear(); heavies.Clear(); }
        // Budget for heavy actions: a limited number may run at once, scaled by live config and the party.
        // Bosses and puppets are exempt.
        public static bool HeavyFree(Enemy e)
        {
            if (!e || e.isBoss || e.puppet) return true;
            float now = Time.time;
            int live = 0;
            // Expired entries are pruned in the same pass, walking backwards so removal keeps the
            // indices valid.
            for (int i = heavies.Count - 1; i >= 0; i--)
            {
                var l = heavies[i];
                if (!l.e || l.e.dead || now > l.until) heavies.RemoveAt(i);
                else if (l.e == e) return true;
                else live++;
            }
            // The live config value is clamped to 1..3, and each remote party member adds one
            // more, up to three.
            int cap = Mathf.RoundToInt(World.Map == MapId.Elysium
                ? LiveConfig.F("ely.tokHeavy", 1, 1, 3)
                : LiveConfig.F("lode.tokHeavy", 1, 1, 3)) +
                Mathf.Min(3, Net.Remotes.Count);
            return live < cap;
        }
        public static void TakeHeavy(Enemy e, float seconds)
        {
            if (!e || e.isBoss || e.puppet) return;
            for (int i = heavies.Count - 1; i >= 0; i--)
                if (heavies[i].e == e) heavies.RemoveAt(i);
            // The duration is at least 0.1 seconds, so a zero or negative request still holds
            // briefly.
            heavies.Add(new HeavyLease { e = e, until = Time.time + Mathf.Max(.1f, seconds) });
        }
    }
}
