/*
 * Tracks per-region renown in the player's parallel renownKills and renownFlags arrays, indexed by
 * the current map's number. OnKill and Flag record progress on World.Map, take the star count
 * first, and hand it to Changed, which announces, recalculates stats and saves only when the count
 * rose. Tick polls landmark proximity and raises the landmark flag through Flag, while Stars,
 * Total and Bonus read the arrays back into a multiplier.
 */
using UnityEngine;

namespace Jalsafen {
    /// <summary>
    /// Per-region conquest. Each of the 24 regions has 5 stars to earn by playing there;
    /// every star is a permanent +1% damage and life toward your character's worth.
    /// Progress rides on the save as parallel int arrays (renownKills / renownFlags).
    /// </summary>
    public static class Renown {
        public const int Regions = 24;
        /// <summary>
        /// Bit values OR-ed into renownFlags; each set bit is worth one star.
        /// </summary>
        public const int FlagLandmark = 1, FlagRare = 2, FlagColossus = 4;

        /// <summary>
        /// Counts one star at 50 kills, another at 200, and one per set flag: 210 kills with only
        /// the landmark flag gives 3. A null player or a map index outside 0..23 yields 0.
        /// </summary>
        public static int Stars(Player p, MapId m) {
            if (!p) return 0;
            int i = (int)m;
            if (i < 0 || i >= Regions) return 0;
            int k = p.renownKills[i], f = p.renownFlags[i];
            return (k >= 50 ? 1 : 0) + (k >= 200 ? 1 : 0) + ((f & FlagLandmark) != 0 ? 1 : 0)
                 + ((f & FlagRare) != 0 ? 1 : 0) + ((f & FlagColossus) != 0 ? 1 : 0);
        }

        /// <summary>
        /// Stars 0 and 1 are kill thresholds and 2 to 4 are flags; any index above 3 or below 0
        /// reads the Colossus bit. The player must be non-null and the map below 24.
        /// </summary>
        public static bool StarDone(Player p, MapId m, int star) {
            int i = (int)m, k = p.renownKills[i], f = p.renownFlags[i];
            switch (star) {
                case 0: return k >= 50;
                case 1: return k >= 200;
                case 2: return (f & FlagLandmark) != 0;
                case 3: return (f & FlagRare) != 0;
                default: return (f & FlagColossus) != 0;
            }
        }

        /// <summary>
        /// Goal texts in the same order as StarDone's star indexes.
        /// </summary>
        public static readonly string[] StarGoal = { "Slay 50 monsters", "Slay 200 monsters", "Discover the landmark",
                                                      "Defeat a rare", "Fell the Colossus" };

        public static int Total(Player p) {
            int s = 0;
            for (int i = 0; i < Regions; i++) s += Stars(p, (MapId)i);
            return s;
        }

        /// <summary>
        /// One percent per star over all regions: 30 stars gives 1.3, and the most, 120, gives 2.2.
        /// </summary>
        public static float Bonus(Player p) => 1f + Total(p) * 0.01f;

        /// <summary>
        /// Compared against the count taken before the change, so only a rise on the current map
        /// triggers the effects and the save.
        /// </summary>
        static void Changed(Player p, int before) {
            int after = Stars(p, World.Map);
            if (after <= before) return;
            var mm = Jalsafen.Regions.Meta(World.Map);
            Hud.ProgressBanner("RENOWN " + new string('*', after), mm.title + "  ·  +1% damage and life (total +" + Total(p) + "%)", mm.color);
            Hud.Log("Renown earned in " + mm.title + " (" + after + "/5).", mm.color);
            Hud.Tip("renown", "Region renown", "Each region has 5 stars to earn by playing in it. Every star is a permanent +1% damage and life. The next goal shows under the minimap.", "c8a8ff");
            Sfx.Play("legendary", 0.6f, 0.08f);
            Fx.Glow(p.Pos + Vector3.up, mm.color, 30, 1, 2.5f, 0.12f, 1.2f);
            p.RecalcStats();
            Online.SaveChar();
        }

        public static void OnKill(Player p) {
            if (!p) return;
            var m = World.Map; int i = (int)m;
            int before = Stars(p, m);
            // Kill count is capped at 99999.
            p.renownKills[i] = Mathf.Min(99999, p.renownKills[i] + 1);
            Changed(p, before);
        }

        public static void Flag(Player p, int flag) {
            if (!p) return;
            var m = World.Map; int i = (int)m;
            // An already set bit returns early, so repeating a flag never re-announces it.
            if ((p.renownFlags[i] & flag) != 0) return;
            int before = Stars(p, m);
            p.renownFlags[i] |= flag;
            Changed(p, before);
        }

        // landmark discovery (checked from the local player in any region)
        static float checkT;
        public static void Tick(Player p, float dt) {
            if (!p || p.dead) return;
            // One static timer throttles the check to once per 0.5 seconds.
            checkT -= dt; if (checkT > 0) return; checkT = 0.5f;
            var lm = WorldGen.Landmark;
            if (lm.x > 9000f) return;
            // Height is ignored; within 14 units horizontally, and only while the bit is unset,
            // the callout shows before Flag records it.
            var d = p.Pos - lm; d.y = 0;
            if (d.magnitude < 14f && (p.renownFlags[(int)World.Map] & FlagLandmark) == 0) {
                Hud.Callout(p.Pos + Vector3.up * 3f, "LANDMARK DISCOVERED", Jalsafen.Regions.Meta(World.Map).color);
                Flag(p, FlagLandmark);
            }
        }
    }
}
