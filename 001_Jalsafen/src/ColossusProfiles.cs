/*
 * Maps each MapId to a fixed set of motif tuning values: colors, motif count, seed, orbit speed
 * and radius, size, vertical amplitude and pulse rate. The profiles are built once as static
 * readonly fields, and Get hands them out by value through a switch. No state changes after type
 * initialization, so Get can be called at any time and in any order. A profile whose kind is None
 * or whose count is zero reports itself disabled rather than being left out of the table.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// Immutable bundle of tuning values for one map; every field is readonly and set only by the
    /// internal constructor, so the shown instances all come from the table below.
    /// </summary>
    public readonly struct ColossusProfile14
    {
        public readonly ColossusMotif14 kind;
        public readonly Color primary;
        public readonly Color secondary;
        public readonly int motifCount;
        public readonly int seed;
        public readonly float orbitSpeedDegrees;
        public readonly float orbitRadiusScale;
        public readonly float sizeScale;
        public readonly float verticalAmplitude;
        public readonly float pulseHz;

        /// <summary>
        /// Both conditions must hold: a real motif kind and at least one motif. The rime profile
        /// fails both and is the only disabled entry in the table.
        /// </summary>
        public bool Enabled => kind != ColossusMotif14.None && motifCount > 0;

        internal ColossusProfile14(
            ColossusMotif14 kind, Color primary, Color secondary, int motifCount,
            int seed, float orbitSpeedDegrees, float orbitRadiusScale,
            float sizeScale, float verticalAmplitude, float pulseHz)
        {
            this.kind = kind;
            this.primary = primary;
            this.secondary = secondary;
            this.motifCount = motifCount;
            this.seed = seed;
            this.orbitSpeedDegrees = orbitSpeedDegrees;
            this.orbitRadiusScale = orbitRadiusScale;
            this.sizeScale = sizeScale;
            this.verticalAmplitude = verticalAmplitude;
            this.pulseHz = pulseHz;
        }
    }

    /// <summary>
    /// Pure data table. Get falls back to Ancient Runes.
    /// </summary>
    public static class ColossusProfiles14
    {
        /// <summary>
        /// Equals the 23 static profile fields below and the 23 named cases in Get; nothing in the
        /// shown code checks these counts against each other.
        /// </summary>
        public const int ProfileCount = 23;
        /// <summary>
        /// Every motifCount in the table is 0, 4 or 6, so none exceeds this cap.
        /// </summary>
        public const int MaxMotifsPerCast = 6;

        /// <summary>
        /// Unpacks a 0xRRGGBB literal into opaque 8-bit channels. For example, 0xFF6A1A shifts down
        /// to r = 255, g = 106, b = 26, with alpha fixed at 255.
        /// </summary>
        static Color Rgb(uint value) => new Color32(
            (byte)((value >> 16) & 0xFF),
            (byte)((value >> 8) & 0xFF),
            (byte)(value & 0xFF),
            255);

        /// <summary>
        /// Argument order matches the constructor. Seeds run from 5121 to 5143 with one per profile
        /// and no repeats. This entry is also the fallback for any map Get does not name.
        /// </summary>
        static readonly ColossusProfile14 ancient = new ColossusProfile14(ColossusMotif14.AncientRunes, Rgb(0xB48CFF), Rgb(0xFFB060), 4, 5121, 18f, 1.00f, 1.00f, 0.12f, 1.0f);
        /// <summary>
        /// Kind None and a motif count of 0 make Enabled false. Its colors and seed are still
        /// filled in, but zero speed, radius and pulse leave nothing to animate.
        /// </summary>
        static readonly ColossusProfile14 rime = new ColossusProfile14(ColossusMotif14.None, Rgb(0x8FE0FF), Rgb(0xBFF0FF), 0, 5122, 0f, 0f, 1f, 0f, 0f);
        static readonly ColossusProfile14 infernal = new ColossusProfile14(ColossusMotif14.VolcanicEmbers, Rgb(0xFF6A1A), Rgb(0xFFB060), 6, 5123, 36f, 0.96f, 0.72f, 0.45f, 2.4f);
        /// <summary>
        /// Several profiles, such as this one, store a negative orbit speed. The sign is kept as
        /// given, and the table applies no normalization.
        /// </summary>
        static readonly ColossusProfile14 bog = new ColossusProfile14(ColossusMotif14.BogBubbles, Rgb(0x8AFF6A), Rgb(0xD0FF8A), 4, 5124, -18f, 1.02f, 0.95f, 0.18f, 1.2f);
        static readonly ColossusProfile14 starborn = new ColossusProfile14(ColossusMotif14.MeteorShards, Rgb(0xFFD06A), Rgb(0xFFF0B0), 4, 5125, 28f, 1.04f, 0.86f, 0.24f, 0.8f);
        static readonly ColossusProfile14 mycelial = new ColossusProfile14(ColossusMotif14.MycelialSpores, Rgb(0x6AFFE0), Rgb(0xB0FFF0), 6, 5126, 14f, 1.03f, 0.65f, 0.34f, 1.6f);
        static readonly ColossusProfile14 tempest = new ColossusProfile14(ColossusMotif14.TempestArcs, Rgb(0x8FD8FF), Rgb(0xE0F4FF), 4, 5127, 60f, 1.00f, 1.25f, 0.12f, 4.0f);
        static readonly ColossusProfile14 voidRift = new ColossusProfile14(ColossusMotif14.VoidTears, Rgb(0xFF6AFF), Rgb(0xFFD0FF), 4, 5128, -26f, 0.98f, 1.10f, 0.10f, 1.3f);
        static readonly ColossusProfile14 sunKing = new ColossusProfile14(ColossusMotif14.SolarSegments, Rgb(0xFFD34A), Rgb(0xFFF4C0), 6, 5129, 20f, 1.00f, 0.85f, 0.05f, 1.0f);
        static readonly ColossusProfile14 blossom = new ColossusProfile14(ColossusMotif14.BlossomPetals, Rgb(0xFF9AC8), Rgb(0xFFE0EC), 6, 5130, -32f, 1.05f, 0.78f, 0.28f, 0.7f);
        static readonly ColossusProfile14 hollow = new ColossusProfile14(ColossusMotif14.SpectralCrown, Rgb(0x5FF0E0), Rgb(0xBFFFF8), 4, 5131, -16f, 0.99f, 0.90f, 0.30f, 1.1f);
        static readonly ColossusProfile14 elder = new ColossusProfile14(ColossusMotif14.ElderStone, Rgb(0xFFB04A), Rgb(0xFFE0A0), 4, 5132, 8f, 1.00f, 1.25f, 0.06f, 0.4f);
        static readonly ColossusProfile14 drowned = new ColossusProfile14(ColossusMotif14.TidalFoam, Rgb(0x3AD8E8), Rgb(0xBFF8FF), 6, 5133, 25f, 1.03f, 0.80f, 0.22f, 1.5f);
        static readonly ColossusProfile14 celestial = new ColossusProfile14(ColossusMotif14.ConstellationLinks, Rgb(0xB8A8FF), Rgb(0xFFE08A), 6, 5134, 12f, 1.06f, 0.65f, 0.14f, 0.9f);
        static readonly ColossusProfile14 verdant = new ColossusProfile14(ColossusMotif14.VerdantThorns, Rgb(0x8AFF6A), Rgb(0xFF8AE0), 4, 5135, -14f, 1.00f, 1.05f, 0.16f, 0.6f);
        static readonly ColossusProfile14 ringmaster = new ColossusProfile14(ColossusMotif14.CarnivalDiamonds, Rgb(0xD86AFF), Rgb(0xFFD34A), 6, 5136, 44f, 1.04f, 0.74f, 0.32f, 2.0f);
        static readonly ColossusProfile14 hours = new ColossusProfile14(ColossusMotif14.ClockworkSand, Rgb(0xFFE08A), Rgb(0x8FF3FF), 6, 5137, 30f, 1.02f, 0.60f, 0.04f, 1.0f);
        static readonly ColossusProfile14 furnace = new ColossusProfile14(ColossusMotif14.FurnaceSparks, Rgb(0xFF7A2A), Rgb(0xFFD34A), 6, 5138, 52f, 1.01f, 0.55f, 0.38f, 3.2f);
        static readonly ColossusProfile14 wyrmbone = new ColossusProfile14(ColossusMotif14.WyrmboneSpines, Rgb(0xFF5A1A), Rgb(0xFFD08A), 4, 5139, 18f, 1.00f, 1.10f, 0.12f, 1.8f);
        static readonly ColossusProfile14 godcorpse = new ColossusProfile14(ColossusMotif14.DivineHalo, Rgb(0xFFE08A), Rgb(0xFFF4D0), 4, 5140, -10f, 1.07f, 1.20f, 0.18f, 0.5f);
        static readonly ColossusProfile14 twofold = new ColossusProfile14(ColossusMotif14.MirrorShards, Rgb(0x9CC7E8), Rgb(0xF2C8D8), 4, 5141, -24f, 1.04f, 0.95f, 0.08f, 1.4f);
        static readonly ColossusProfile14 amber = new ColossusProfile14(ColossusMotif14.AmberSwarmVolumetric, Rgb(0xF6C453), Rgb(0xFFB040), 4, 5142, 42f, 1.00f, 1.00f, 0.20f, 5.0f);
        static readonly ColossusProfile14 meridian = new ColossusProfile14(ColossusMotif14.MeridianGimbals, Rgb(0x5CFFB0), Rgb(0xFF5CC8), 6, 5143, -36f, 1.08f, 0.80f, 0.15f, 1.25f);

        /// <summary>Returns the per-map profile, defaulting to Ancient Runes.</summary>
        public static ColossusProfile14 Get(MapId map)
        {
            // Returns a copy of the stored struct, so callers cannot change the table through the
            // result.
            switch (map)
            {
                case MapId.LumenVale: return ancient;
                case MapId.Frostfang: return rime;
                case MapId.Emberfall: return infernal;
                case MapId.SunkenMire: return bog;
                case MapId.StarfallWastes: return starborn;
                case MapId.GloomrootHollow: return mycelial;
                case MapId.StormspireHeights: return tempest;
                case MapId.ShatteredRift: return voidRift;
                case MapId.AurumSanctum: return sunKing;
                case MapId.PetalfallShrines: return blossom;
                case MapId.HollowcrownNecropolis: return hollow;
                case MapId.SleepingGiants: return elder;
                case MapId.TidewreckShoals: return drowned;
                case MapId.StarweaveObservatory: return celestial;
                case MapId.ThornheartJungle: return verdant;
                case MapId.MidnightCarnival: return ringmaster;
                case MapId.SandsOfAeon: return hours;
                case MapId.HellforgeBastion: return furnace;
                case MapId.WyrmspinePeaks: return wyrmbone;
                case MapId.FallenHeaven: return godcorpse;
                case MapId.Mirrormere: return twofold;
                case MapId.Amberhold: return amber;
                case MapId.LodestarReaches: return meridian;
                // Any MapId without a case falls back to the ancient profile here, Elysium among
                // them, so Get never returns a default-initialized profile.
                default: return ancient;
            }
        }
    }
}
