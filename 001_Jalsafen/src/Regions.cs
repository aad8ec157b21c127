using System;
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The regions in travel order (the order of MapId and of Waykeeper.MinLevel) and what the
    /// HUD shows of each: title, level band, the accent colour (the colour of its arena, where it
    /// has one), a darker second tone and a 9x9 sigil. The level band runs from the region's
    /// waystone level to the level before the next region's.
    /// </summary>
    public static class Regions
    {
        public static readonly MapId[] All = (MapId[])Enum.GetValues(typeof(MapId));

        struct Row { public string title, color, color2; }

        static Row R(string title, string color, string color2) => new Row { title = title, color = color, color2 = color2 };

        // Indexed by MapId.
        static readonly Row[] rows =
        {
            R("Lumen Vale", "7dc263", "2f5a2a"),
            R("Frostfang Peaks", "8fd8ff", "2c4a66"),
            R("Emberfall Caldera", "ff7a2a", "5a2414"),
            R("Sunken Mire", "8aff6a", "2e4a26"),
            R("Starfall Wastes", "ffd06a", "5a4424"),
            R("Gloomroot Hollow", "6affe0", "1e4a44"),
            R("Stormspire Heights", "8fd8ff", "303a5a"),
            R("The Shattered Rift", "ff6aff", "3e1a52"),
            R("Aurum Sanctum", "ffd34a", "5a4418"),
            R("Petalfall Shrines", "ff9ac8", "5a2a44"),
            R("Hollowcrown Necropolis", "5ff0e0", "1a3a40"),
            R("The Sleeping Giants", "ffb04a", "4a3420"),
            R("Tidewreck Shoals", "3ad8e8", "163e4a"),
            R("Starweave Observatory", "b8a8ff", "2a2452"),
            R("Thornheart Jungle", "8aff6a", "1e4420"),
            R("The Midnight Carnival", "d86aff", "3a1a4a"),
            R("Sands of Aeon", "ffe08a", "5a4a2a"),
            R("Hellforge Bastion", "ff7a2a", "4a1a10"),
            R("Wyrmspine Peaks", "ff5a1a", "4a2014"),
            R("The Fallen Heaven", "ffe08a", "4a4230"),
            R("Mirrormere", "c8e4ff", "2e3e5a"),
            R("The Amber Reliquary", "ffb82e", "5a3a10"),
            R("Lodestar Reaches", "9ab8ff", "222a4a"),
            R("The Elysian Fields", "f2ead8", "5a5266"),
        };

        static MapMeta[] cache;

        public static MapMeta Meta(MapId id)
        {
            if (cache == null) Build();
            int i = Mathf.Clamp((int)id, 0, cache.Length - 1);
            return cache[i];
        }

        static void Build()
        {
            cache = new MapMeta[All.Length];
            for (int i = 0; i < cache.Length; i++)
            {
                Row r = rows[Mathf.Min(i, rows.Length - 1)];
                int lo = Waykeeper.MinLevel[Mathf.Min(i, Waykeeper.MinLevel.Length - 1)];
                string levels = i + 1 < Waykeeper.MinLevel.Length
                    ? "Lv " + lo + "-" + (Waykeeper.MinLevel[i + 1] - 1)
                    : "Lv " + lo + "+";
                cache[i] = new MapMeta
                {
                    title = r.title,
                    levels = levels,
                    color = Art.Hex(r.color),
                    color2 = Art.Hex(r.color2),
                    sigil = Sigil(r.title),
                };
            }
        }

        /// A left-right mirrored 9x9 glyph drawn from the title's hash, with a solid spine so
        /// every sigil reads as one mark.
        static string[] Sigil(string title)
        {
            uint h = 2166136261u;
            foreach (char c in title) { h ^= c; h *= 16777619u; }
            var rowsOut = new string[9];
            var line = new char[9];
            for (int y = 0; y < 9; y++)
            {
                for (int x = 0; x < 5; x++)
                {
                    h ^= h << 13; h ^= h >> 17; h ^= h << 5;
                    // The middle column is always set; the outer ring thins toward the edge.
                    bool on = x == 4 ? (y > 0 && y < 8) : (h % 100) < (x == 0 || y == 0 || y == 8 ? 28u : 48u);
                    line[x] = line[8 - x] = on ? '#' : '.';
                }
                rowsOut[y] = new string(line);
            }
            return rowsOut;
        }
    }
}
