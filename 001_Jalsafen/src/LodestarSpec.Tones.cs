/*
 * Supplies lookup data for the Lodestar biome, keyed by texture id: a palette of hex colour
 * strings, a glow tint for some ground textures, a flag for surfaces that carry a mask, and a 2D
 * integer size for each VFX sheet. TextureIds lists every id, including the "_glow" and "vfx_"
 * ones. Tones, GroundGlow and HasMask each cover part of that list and return null or false for
 * the rest, so any id from it can be queried safely. The three ground ids with a glow tint are
 * exactly the ones with a "g_lode_*_glow" entry, and the masked surfaces are exactly those with a
 * "lode_*_glow" entry. PropKeys and the two clearing tables are plain data with no lookup.
 */
using UnityEngine;

namespace Jalsafen
{
    /// <summary>
    /// The Lodestar biome's spec: painted texture ids and their palettes,
    /// ground glow tints, masked surfaces, VFX sizes, prop keys and the
    /// pickup and machine clearings.
    /// </summary>
    public static partial class LodestarSpec
    {
        /// <summary>
        /// Sizes scale with the class constant Fx, except the curtain's width, which stays 256
        /// whatever Fx is. Field, filing burst and spark share one size of 16×Fx by 2×Fx, which
        /// keeps the same 8:1 shape as the mote's 8×Fx by Fx. Any id not listed, null included,
        /// falls to the default and gets the mote size, so the call never fails.
        /// </summary>
        public static Vector2Int VfxSize(string id)
        {
            switch (id)
            {
                case "vfx_lode_curtain": return new Vector2Int(256, Fx * 2);
                case "vfx_lode_field": return new Vector2Int(Fx * 16, Fx * 2);
                case "vfx_lode_filingburst": return new Vector2Int(Fx * 16, Fx * 2);
                case "vfx_lode_mote": return new Vector2Int(Fx * 8, Fx);
                case "vfx_lode_spark": return new Vector2Int(Fx * 16, Fx * 2);
                default: return new Vector2Int(Fx * 8, Fx);
            }
        }

        /// <summary>
        /// Maps an id to its palette of "#rrggbb" strings. Ground palettes hold 7 to 10 colours;
        /// surface palettes hold 4, except lode_glow with 3. Ids with no case return null, so
        /// callers must check: this covers every "_glow" and "vfx_" id in TextureIds, and null
        /// itself. The array returned is the shared static instance, not a copy, so writing into it
        /// changes that palette for every later call.
        /// </summary>
        public static string[] Tones(string id)
        {
            switch (id)
            {
                case "g_lode_camp":
                    return T_g_lode_camp;
                case "g_lode_filings":
                    return T_g_lode_filings;
                case "g_lode_flagstone":
                    return T_g_lode_flagstone;
                case "g_lode_hullplate":
                    return T_g_lode_hullplate;
                case "g_lode_loam":
                    return T_g_lode_loam;
                case "g_lode_magnetite":
                    return T_g_lode_magnetite;
                case "g_lode_rime":
                    return T_g_lode_rime;
                case "g_lode_rust":
                    return T_g_lode_rust;
                case "lode_boneiron":
                    return T_lode_boneiron;
                case "lode_copper":
                    return T_lode_copper;
                case "lode_crucible":
                    return T_lode_crucible;
                case "lode_filingfur":
                    return T_lode_filingfur;
                case "lode_frostiron":
                    return T_lode_frostiron;
                case "lode_frostiron_a4":
                    return T_lode_frostiron_a4;
                case "lode_glass":
                    return T_lode_glass;
                case "lode_glow":
                    return T_lode_glow;
                case "lode_gold":
                    return T_lode_gold;
                case "lode_hull":
                    return T_lode_hull;
                case "lode_iron":
                    return T_lode_iron;
                case "lode_ivory":
                    return T_lode_ivory;
                case "lode_leather":
                    return T_lode_leather;
                case "lode_magnetite":
                    return T_lode_magnetite;
                case "lode_masonry":
                    return T_lode_masonry;
                case "lode_meridian":
                    return T_lode_meridian;
                case "lode_navycloth":
                    return T_lode_navycloth;
                case "lode_oxhide":
                    return T_lode_oxhide;
                case "lode_porcelain":
                    return T_lode_porcelain;
                case "lode_rust":
                    return T_lode_rust;
                case "lode_scrap":
                    return T_lode_scrap;
                case "lode_slate":
                    return T_lode_slate;
                case "lode_stormplume":
                    return T_lode_stormplume;
                case "lode_verdigris":
                    return T_lode_verdigris;
            }
            return null;
        }

        /// <summary>
        /// Only flagstone, loam and magnetite grounds get a tint, matching the three
        /// "g_lode_*_glow" ids in TextureIds; any other id, or null, returns null. The flagstone
        /// tint is also one of the flagstone palette's own entries, while the loam and magnetite
        /// tints do not appear in their ground palettes.
        /// </summary>
        public static string GroundGlow(string groundId)
        {
            switch (groundId)
            {
                case "g_lode_flagstone":
                    return "#b26eff";
                case "g_lode_loam":
                    return "#4fb08c";
                case "g_lode_magnetite":
                    return "#efe3c8";
            }
            return null;
        }

        /// <summary>
        /// True for exactly the seven surfaces that also have a "lode_*_glow" id in TextureIds.
        /// Everything else is false, including ground ids, glow ids and null. This switch and that
        /// list are kept paired only by hand, so a new masked surface needs an entry in both.
        /// </summary>
        public static bool HasMask(string surface)
        {
            switch (surface)
            {
                case "lode_copper":
                case "lode_crucible":
                case "lode_hull":
                case "lode_iron":
                case "lode_ivory":
                case "lode_magnetite":
                case "lode_meridian":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Numbered variants such as the coil trees, frost pillars and scale pieces are separate
        /// keys, not generated from a base name. The list is in sorted order.
        /// </summary>
        public static readonly string[] PropKeys = new[]
        {
            "env_arena_obelisk_lodestar","env_camp_post_lodestar","env_landmark_lodestar","lodestar_landmark_bell_tower","lodestar_landmark_dynamo_mill","lodestar_landmark_great_bollard","lodestar_landmark_skewered_skull","lodestar_landmark_tide_bell","lodestar_prop_anvil","lodestar_prop_bell_frame_0","lodestar_prop_bell_frame_1","lodestar_prop_bollard","lodestar_prop_buoy","lodestar_prop_capstan","lodestar_prop_chain_anchor","lodestar_prop_coil_tree_0","lodestar_prop_coil_tree_1","lodestar_prop_coil_tree_2","lodestar_prop_compass_plinth","lodestar_prop_counterweight","lodestar_prop_fin","lodestar_prop_frost_pillar_0","lodestar_prop_frost_pillar_1","lodestar_prop_frost_pillar_2","lodestar_prop_great_coil","lodestar_prop_heart","lodestar_prop_insulator_post","lodestar_prop_inverted_spire_0","lodestar_prop_inverted_spire_1","lodestar_prop_leviathan_rib","lodestar_prop_lift","lodestar_prop_lift_lever","lodestar_prop_loom_pylon","lodestar_prop_mooring_post","lodestar_prop_ore_0","lodestar_prop_ore_1","lodestar_prop_ore_2","lodestar_prop_plumb_shrine","lodestar_prop_prism_crank","lodestar_prop_pylon","lodestar_prop_satellite","lodestar_prop_scale_a1","lodestar_prop_scale_a2","lodestar_prop_scale_a3","lodestar_prop_scale_a4","lodestar_prop_scale_a5","lodestar_prop_scale_a6","lodestar_prop_sling_pad","lodestar_prop_tide_needle","lodestar_prop_wreck_gate",
        };

        /// <summary>
        /// Each entry holds a ground point in x and z, with y at 0 throughout, and w at 6 in every
        /// entry, against 5 in every machine entry. The points form loose rings: for example, the
        /// first six lie about 16 units from (-76, -76), since their x and z values each average
        /// -76.
        /// </summary>
        public static readonly Vector4[] PackClearings = { /* LODESTAR_PICKUP_CLEARINGS */ new Vector4(-77.4f, 0f, -91.9f, 6f), new Vector4(-62.9f, 0f, -85.2f, 6f), new Vector4(-61.5f, 0f, -69.2f, 6f), new Vector4(-74.6f, 0f, -60.1f, 6f), new Vector4(-89.1f, 0f, -66.8f, 6f), new Vector4(-90.5f, 0f, -82.8f, 6f), new Vector4(-122.7f, 0f, -1.4f, 6f), new Vector4(-109.1f, 0f, -9f, 6f), new Vector4(-94.6f, 0f, -3f, 6f), new Vector4(-90.2f, 0f, 12f, 6f), new Vector4(-99.2f, 0f, 24.7f, 6f), new Vector4(-114.8f, 0f, 25.6f, 6f), new Vector4(-125.3f, 0f, 14f, 6f), new Vector4(-79.4f, 0f, 92.6f, 6f), new Vector4(-76.4f, 0f, 77.3f, 6f), new Vector4(-62.6f, 0f, 70f, 6f), new Vector4(-48.3f, 0f, 76.3f, 6f), new Vector4(-44.3f, 0f, 91.4f, 6f), new Vector4(-53.6f, 0f, 103.9f, 6f), new Vector4(-69.3f, 0f, 104.5f, 6f), new Vector4(20.4f, 0f, 120.3f, 6f), new Vector4(10.1f, 0f, 105.6f, 6f), new Vector4(17.6f, 0f, 89.3f, 6f), new Vector4(35.6f, 0f, 87.7f, 6f), new Vector4(45.9f, 0f, 102.4f, 6f), new Vector4(38.4f, 0f, 118.7f, 6f), new Vector4(100f, 0f, 24f, 6f), new Vector4(86f, 0f, 30f, 6f), new Vector4(84f, 0f, 52f, 6f), new Vector4(126f, 0f, 34f, 6f), new Vector4(106f, 0f, 46f, 6f), new Vector4(96f, 0f, 48f, 6f), new Vector4(100f, 0f, 68f, 6f), new Vector4(115.4f, 0f, -41.4f, 6f), new Vector4(99f, 0f, -28f, 6f), new Vector4(81.2f, 0f, -39.5f, 6f), new Vector4(92f, 0f, -38f, 6f), new Vector4(107.8f, 0f, -61.1f, 6f) };

        /// <summary>
        /// Laid out the same way as the pickup table. Some points appear in both tables: (92, 0,
        /// -38) is one, so a pickup clearing and a machine clearing can share a centre.
        /// </summary>
        public static readonly Vector4[] MachineClearings = { /* LODESTAR_MACHINE_CLEARINGS */ new Vector4(-68f, 0f, -40f, 5f), new Vector4(-110f, 0f, -76f, 5f), new Vector4(-100.05f, 0f, -100.05f, 5f), new Vector4(-76f, 0f, -110f, 5f), new Vector4(-117.8f, 0f, -93.3f, 5f), new Vector4(-90.7f, 0f, 19f, 5f), new Vector4(-108f, 0f, 29f, 5f), new Vector4(-125.3f, 0f, 19f, 5f), new Vector4(-125.3f, 0f, -1f, 5f), new Vector4(-108f, 0f, -11f, 5f), new Vector4(-90.7f, 0f, -1f, 5f), new Vector4(-45f, 0f, 88f, 5f), new Vector4(-62f, 0f, 105f, 5f), new Vector4(-79f, 0f, 88f, 5f), new Vector4(-62f, 0f, 71f, 5f), new Vector4(26f, 0f, 100f, 5f), new Vector4(106f, 0f, 31f, 5f), new Vector4(106f, 0f, 63f, 5f), new Vector4(112f, 0f, 50f, 5f), new Vector4(92f, 0f, -38f, 5f), new Vector4(74.2f, 0f, -65.9f, 5f), new Vector4(-90f, 0f, -62f, 5f), new Vector4(-66f, 0f, -94f, 5f), new Vector4(-74f, 0f, 98f, 5f), new Vector4(31f, 0f, 0f, 5f), new Vector4(-31f, 0f, 0f, 5f), new Vector4(19.1f, 0f, 19.1f, 5f), new Vector4(-19.1f, 0f, 19.1f, 5f), new Vector4(-19.1f, 0f, -19.1f, 5f), new Vector4(19.1f, 0f, -19.1f, 5f), new Vector4(-71.9f, 0f, -64.7f, 5f), new Vector4(-96.7f, 0f, 13.1f, 5f), new Vector4(-51.6f, 0f, 82f, 5f), new Vector4(30.1f, 0f, 92.2f, 5f), new Vector4(90.3f, 0f, 36.8f, 5f), new Vector4(86f, 0f, -46f, 5f), new Vector4(-116.8f, 0f, -116.8f, 5f), new Vector4(-128.5f, 0f, -130.2f, 5f), new Vector4(-132f, 0f, 24f, 5f), new Vector4(-147.5f, 0f, 37.8f, 5f), new Vector4(-76.3f, 0f, 108.3f, 5f), new Vector4(-88.2f, 0f, 125.3f, 5f), new Vector4(30f, 0f, 128f, 5f), new Vector4(31.8f, 0f, 146f, 5f), new Vector4(123f, 0f, 58f, 5f), new Vector4(139.4f, 0f, 65.3f, 5f), new Vector4(123f, 0f, -58f, 5f), new Vector4(139.4f, 0f, -65.3f, 5f), new Vector4(-67.5f, 0f, -72.9f, 5f), new Vector4(-100.2f, 0f, 4.5f, 5f), new Vector4(-60.4f, 0f, 79.1f, 5f), new Vector4(22.2f, 0f, 97.1f, 5f), new Vector4(89f, 0f, 46f, 5f), new Vector4(92.2f, 0f, -39.1f, 5f) };

        /// <summary>
        /// Every key used by Tones, GroundGlow, HasMask and VfxSize appears here, in sorted order.
        /// Each id here that has no palette is either a "_glow" id or a "vfx_" id.
        /// </summary>
        public static readonly string[] TextureIds = new[]
        {
            "g_lode_camp","g_lode_filings","g_lode_flagstone","g_lode_flagstone_glow","g_lode_hullplate","g_lode_loam","g_lode_loam_glow","g_lode_magnetite","g_lode_magnetite_glow","g_lode_rime","g_lode_rust","lode_boneiron","lode_copper","lode_copper_glow","lode_crucible","lode_crucible_glow","lode_filingfur","lode_frostiron","lode_frostiron_a4","lode_glass","lode_glow","lode_gold","lode_hull","lode_hull_glow","lode_iron","lode_iron_glow","lode_ivory","lode_ivory_glow","lode_leather","lode_magnetite","lode_magnetite_glow","lode_masonry","lode_meridian","lode_meridian_glow","lode_navycloth","lode_oxhide","lode_porcelain","lode_rust","lode_scrap","lode_slate","lode_stormplume","lode_verdigris","vfx_lode_curtain","vfx_lode_field","vfx_lode_filingburst","vfx_lode_mote","vfx_lode_spark",
        };

        /// <summary>
        /// Palette storage returned by Tones: each entry is a six-digit hex colour with a leading
        /// '#'.
        /// </summary>
        static readonly string[] T_g_lode_camp = new[]
        {
            "#120d14","#1b151b","#241c21","#2f2528","#2a2c34","#3c4049","#6a5238","#8a5a28","#b09a70",
        };
        static readonly string[] T_g_lode_filings = new[]
        {
            "#0a0b0e","#101115","#14161d","#191c23","#262b3a","#303750","#3a4462","#4a5574",
        };
        /// <summary>
        /// Holds "#b26eff", the same string GroundGlow returns for flagstone, so editing one leaves
        /// the two no longer matching.
        /// </summary>
        static readonly string[] T_g_lode_flagstone = new[]
        {
            "#130c1f","#2a1a48","#26202e","#2f2838","#393143","#443b4f","#554b62","#8a5ae0","#b26eff","#e0b040",
        };
        static readonly string[] T_g_lode_hullplate = new[]
        {
            "#081015","#0d171e","#122028","#182a33","#3e211d","#1f343e","#2c4a50","#7a3a2a","#5c6e7c","#9aa4b8",
        };
        static readonly string[] T_g_lode_loam = new[]
        {
            "#110c0b","#211813","#2a1f19","#352820","#573620","#24493e","#2f6a58","#8e5430","#3a7a64","#9a7aff",
        };
        static readonly string[] T_g_lode_magnetite = new[]
        {
            "#0c0d12","#15171e","#1b1d25","#22252e","#292c36","#30343f","#3a3f4b",
        };
        static readonly string[] T_g_lode_rime = new[]
        {
            "#08090d","#11141a","#151920","#1b1f27","#252a34","#6c7688","#b4bfcf",
        };
        static readonly string[] T_g_lode_rust = new[]
        {
            "#130e16","#1f1519","#2b1c1d","#382320","#25282f","#472c23","#33363f","#5c3828","#7e4a2e",
        };
        static readonly string[] T_lode_boneiron = new[]
        {
            "#4a5266","#6a7488","#9aa4b8","#c8d0dc",
        };
        static readonly string[] T_lode_copper = new[]
        {
            "#5a2c14","#8e4a22","#c87a3a","#eaa868",
        };
        static readonly string[] T_lode_crucible = new[]
        {
            "#1c1616","#3a2e2a","#5c4a40","#ff9a3a",
        };
        static readonly string[] T_lode_filingfur = new[]
        {
            "#1c1f28","#3a4152","#7a86a0","#b8c2d6",
        };
        static readonly string[] T_lode_frostiron = new[]
        {
            "#3a4864","#6a7a98","#a6b6d0","#d8e4f4",
        };
        /// <summary>
        /// Holds the same four colours as T_lode_frostiron but is a separate array, so editing one
        /// leaves the other unchanged.
        /// </summary>
        static readonly string[] T_lode_frostiron_a4 = new[]
        {
            "#3a4864","#6a7a98","#a6b6d0","#d8e4f4",
        };
        static readonly string[] T_lode_glass = new[]
        {
            "#1e2a44","#3a5a8a","#7aa8e8","#e0f0ff",
        };
        /// <summary>
        /// Three near-white colours, making this the shortest palette.
        /// </summary>
        static readonly string[] T_lode_glow = new[]
        {
            "#e2ece8","#f4fff9","#ffffff",
        };
        static readonly string[] T_lode_gold = new[]
        {
            "#7a5014","#c89a2a","#ffd34a","#fff2a8",
        };
        static readonly string[] T_lode_hull = new[]
        {
            "#163034","#2f5a5e","#4a7a7a","#9aa4b8",
        };
        static readonly string[] T_lode_iron = new[]
        {
            "#262a32","#3a4048","#545b66","#7c8592",
        };
        static readonly string[] T_lode_ivory = new[]
        {
            "#b8a684","#d8c8a0","#efe3c8","#fff8e8",
        };
        static readonly string[] T_lode_leather = new[]
        {
            "#2e1c12","#4e3220","#6e4a2e","#92683e",
        };
        static readonly string[] T_lode_magnetite = new[]
        {
            "#2a2836","#3a3748","#4c485e","#6a6680",
        };
        static readonly string[] T_lode_masonry = new[]
        {
            "#6a4ac8","#a8987a","#c8b89a","#e4d8bc",
        };
        static readonly string[] T_lode_meridian = new[]
        {
            "#1c1e26","#34384a","#c8b89a","#efe3c8",
        };
        static readonly string[] T_lode_navycloth = new[]
        {
            "#0c0b18","#16142a","#26224a","#7a4ac8",
        };
        static readonly string[] T_lode_oxhide = new[]
        {
            "#15362c","#22503f","#2f6a58","#3f8068",
        };
        static readonly string[] T_lode_porcelain = new[]
        {
            "#9c9486","#c8c0b0","#efe8dc","#fffcf4",
        };
        static readonly string[] T_lode_rust = new[]
        {
            "#3a1c14","#66301c","#8c4a2a","#b06a3a",
        };
        static readonly string[] T_lode_scrap = new[]
        {
            "#4a4f58","#8c4a2a","#6b5a4a","#b07040",
        };
        static readonly string[] T_lode_slate = new[]
        {
            "#232a3a","#36405a","#4a5672","#66748e",
        };
        static readonly string[] T_lode_stormplume = new[]
        {
            "#160f14","#2a1d24","#3f2c34","#9a5a34",
        };
        static readonly string[] T_lode_verdigris = new[]
        {
            "#1f382c","#2f6a56","#4fb08c","#86d4b0",
        };
    }
}
