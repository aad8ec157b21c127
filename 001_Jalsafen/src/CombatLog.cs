using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    // Damage as a window, not one highest number: every hit the local player
    // lands rolls up under the skill that dealt it, the element it carries and
    // the kind of foe it landed on, over the interval since a Reset.
    //
    // Damage over time is reported separately as Burn or Bleed rather than
    // folded into whichever skill applied it. Bosses are checked before rares
    // and rares before elites, so each hit lands in exactly one category.
    public static class CombatLog
    {
        public class Line { public string key; public float dmg; public int hits, crits; }
        public static readonly Dictionary<string, Line> Skills = new Dictionary<string, Line>();
        public static readonly Dictionary<string, Line> Elements = new Dictionary<string, Line>();
        public static readonly Dictionary<string, Line> Targets = new Dictionary<string, Line>();
        public static float Total, Started = -1f;
        public static int Hits, Crits, DotHits;
        public static float DotDmg;

        public static void Record(Hit h, Unit target, float dmg)
        {
            var p = Player.I; if (!p || dmg <= 0f) return;
            // The window starts at the first hit recorded after a Reset; -1 means none yet.
            if (Started < 0f) Started = Time.time;
            Total += dmg; Hits++; if (h.crit) Crits++;
            string skill;
            // Damage over time counts as Burn when it is fire, and as Bleed for any other element.
            if (h.isDot) { skill = h.element == Element.Fire ? "Burn" : "Bleed"; DotHits++; DotDmg += dmg; }
            else
            {
                // The slot being cast wins; otherwise the last cast is credited, and a bad slot or
                // an ability with no name reads as Other.
                int slot = p.CurrentSlot >= 0 ? p.CurrentSlot : p.LastCastSlot;
                var ab = p.abilities;
                skill = ab != null && slot >= 0 && slot < ab.Length && ab[slot] != null && !string.IsNullOrEmpty(ab[slot].name) ? ab[slot].name : "Other";
            }
            Add(Skills, skill, dmg, h.crit);
            Add(Elements, h.element.ToString(), dmg, h.crit);
            // The checks run boss, then rare, then elite, so a rare elite is counted only under
            // Rares.
            string cat = target == null ? "Other" : target.isBoss ? "Colossi" : target.rare ? "Rares" : target.elite ? "Elites" : target is Enemy ? "Monsters" : "Other";
            Add(Targets, cat, dmg, h.crit);
        }
        static void Add(Dictionary<string, Line> d, string key, float dmg, bool crit)
        {
            Line l; if (!d.TryGetValue(key, out l)) { l = new Line { key = key }; d[key] = l; }
            l.dmg += dmg; l.hits++; if (crit) l.crits++;
        }
        public static void Reset() { Skills.Clear(); Elements.Clear(); Targets.Clear(); Total = 0f; Crits = 0; Hits = 0; DotHits = 0; DotDmg = 0f; Started = -1f; }

        public static List<Line> Sorted(Dictionary<string, Line> d)
        {
            // Highest damage first.
            var l = new List<Line>(d.Values); l.Sort((a, b) => b.dmg.CompareTo(a.dmg)); return l;
        }
    }
}
