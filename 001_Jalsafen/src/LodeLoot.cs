using UnityEngine;

namespace Jalsafen {
    // Lodestar Reaches drops are regional rather than generic Star World drops. Bosses share Tribute/stock
    // with ordinary farm kills; a small signature roll gives the region-four..eight power a bounded identity.
    public static class LodeLoot {
        /// <summary>
        /// Returns an area index from 0 to 6, or -1 when the drop must stay unclassified.
        /// </summary>
        public static int AreaAt(Vector3 dropPosition) {
            if (World.Map != MapId.LodestarReaches || LiveConfig.Off("lode") || !float.IsFinite(dropPosition.x) ||
                !float.IsFinite(dropPosition.y) || !float.IsFinite(dropPosition.z) || World.InSafeZone(dropPosition)) return -1;
            Zone zone = World.ZoneAt(dropPosition);
            if (zone == null) {
                // Consecration redraws in-place lock shapes in a two-unit corridor. A normal fixed-slot mob can
                // choose a valid boss spawn whose drop has already leaned outside that corridor before the foe
                // dies. Classify that already-authored locked world attributably instead of leaking regional
                // power or global-region content; unauthored border space remains unclassified.
                if (Mathf.Abs(dropPosition.x) > World.Half || Mathf.Abs(dropPosition.z) > World.Half ||
                    !World.Walkable(dropPosition)) return -1;
                float planetSq = dropPosition.x * dropPosition.x + dropPosition.z * dropPosition.z;
                // Anything inside radius 34 of the origin counts as area 6, which is checked
                // before the nearest-zone search.
                if (planetSq < 34f * 34f) return 6; // Planet footprint follows Atlas' Consecration lock clamp.
                // Distance is measured on the XZ plane only, and ties keep the lower index.
                int nearest = 0; float bestSq = float.MaxValue;
                for (int i = 0; i < MapLayout.LodeZones.Length; i++) {
                    Vector3 d = dropPosition - MapLayout.LodeZones[i]; float sq = d.x * d.x + d.z * d.z;
                    if (sq < bestSq) { bestSq = sq; nearest = i; }
                }
                return nearest;
            }
            switch (zone.name) {
                case "The Moorings": return 0; case "The Filing Sea": return 1;
                case "The Coil Orchard": return 2; case "The Aurora Pole": return 3;
                case "The Hanging City": return 4; case "The Wreckfall": return 5;
                case "The Compass Rose": return 6; default: return -1;
            }
        }

        /// <summary>
        /// The rows are indexed by area from 0 to 6, which matches the range that AreaAt returns,
        /// and each row holds two choices.
        /// </summary>
        private static readonly Power[,] Affinity = {
            { Power.Earthbreaker, Power.Executioner }, // Rooted Throwers / Moor-Between (vanguard initiation)
            { Power.Skaterunners, Power.Windwalker },
            { Power.Eclipse, Power.Ember },
            { Power.Perfectionist, Power.Windwalker },
            { Power.Stylebound, Power.AlchemistsCharm },
            { Power.VanguardPhial, Power.Earthbreaker },
            { Power.Eclipse, Power.Executioner }
        };
        public static Power AffinityFor(int area, int choice) {
            if (area < 0 || area >= 7 || choice < 0 || choice >= 2) return Power.None;
            return Affinity[area, choice];
        }
        public static bool TryAffinity(int area, out Power power) {
            power = Power.None;
            if (World.Map != MapId.LodestarReaches || LiveConfig.Off("lode") || area < 0 || area >= 7) return false;
            // One free draw matches the existing world-layering shape; any branch/budget refusal upstream of
            // this takes no floats, so the optional affinity itself consumes exactly two deterministic draws.
            if (Random.value >= 0.25f) return false;
            // Random.Range with int bounds excludes the upper one, so the choice is 0 or 1.
            power = Affinity[area, Random.Range(0, 2)];
            return true;
        }
        /// <summary>
        /// There are only six prefixes, so area 6 gets none and ApplyName leaves its items unnamed.
        /// </summary>
        private static readonly string[] Prefix = { "Moor-forged", "Filing-tempered", "Coilwound", "Aurora-quenched", "Meridian-ivory", "Wreck-salvaged" };
        public static string PrefixFor(int area) => area < 0 || area >= Prefix.Length ? null : Prefix[area];
        public static void ApplyName(Item item, int area) {
            // Only high-level items (ilvl 211 and above) with no power get a prefix, so a rolled
            // affinity power suppresses the regional name.
            if (World.Map != MapId.LodestarReaches || LiveConfig.Off("lode") || item == null || item.power != Power.None || item.ilvl < 211 || string.IsNullOrEmpty(item.name)) return;
            // The check for an existing prefix makes repeated calls idempotent.
            string prefix = PrefixFor(area); if (prefix == null || item.name.StartsWith(prefix + " ", System.StringComparison.Ordinal)) return;
            item.name = prefix + " " + item.name;
        }
    }
}
