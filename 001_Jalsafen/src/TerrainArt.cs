/*
 * Turns ground materials into per-seed variants of the TerrainPixel shader. Each variant copies
 * texture, colour, emission and smoothness from the source, and adds patch, rotation and style
 * settings chosen from the main texture's name. Ground is the entry point: it filters by texture
 * name, returns the source when the shader is missing, and caches results per source material and
 * seed. ConfigureGroundStyle then applies a per-texture colour ramp and scales, with the macro
 * scale overridden by the current map, and SetLinearRamp converts each hex colour into linear
 * space.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    /// <summary>Only the terrain/transition materials may use TerrainPixel.</summary>
    public static class TerrainArt {
        /// <summary>
        /// Looked up on the first eligible call and reused afterwards.
        /// </summary>
        static Shader shader;
        /// <summary>
        /// Limits the missing-shader warning to a single log entry.
        /// </summary>
        static bool warned;
        /// <summary>
        /// Keyed first by source material, then by seed, so each pair builds at most one live
        /// material.
        /// </summary>
        static readonly Dictionary<Material, Dictionary<int, Material>> materials = new Dictionary<Material, Dictionary<int, Material>>();

        public static Material Ground(Material source, int seed) {
            // Materials without a main texture pass through unchanged.
            if (!source || !source.mainTexture) return source;
            string key = source.mainTexture.name;
            // ice and lava count as stable: they get smaller patches, no 90° rotation and stable
            // selection.
            bool stable = key == "ice" || key == "lava";
            // Only g_-prefixed textures, dirt, ice and lava are converted; any other material is
            // returned as is.
            if (!key.StartsWith("g_") && key != "dirt" && !stable) return source;
            if (!shader) shader = Shader.Find("Jalsafen/TerrainPixel");
            // When the shader cannot be found or is unsupported, every call returns the source
            // material, and the warning is logged only once.
            if (!shader || !shader.isSupported) { if (!warned) { Debug.LogWarning("Jalsafen: TerrainPixel unavailable; using the original terrain material."); warned = true; } return source; }
            if (!materials.TryGetValue(source, out var byGridSeed)) { byGridSeed = new Dictionary<int, Material>(); materials[source] = byGridSeed; }
            // A cached entry that Unity reports as destroyed fails this test, so it is rebuilt and
            // overwritten below.
            if (byGridSeed.TryGetValue(seed, out var material) && material) return material;
            material = new Material(shader) { name = "Terrain|" + source.name };
            material.SetTexture("_BaseMap", source.mainTexture); material.SetTextureScale("_BaseMap", source.mainTextureScale); material.SetTextureOffset("_BaseMap", source.mainTextureOffset);
            // Missing properties fall back to a white base and black emission so the shader always
            // receives defined colours.
            material.SetColor("_BaseColor", source.HasProperty("_BaseColor") ? source.GetColor("_BaseColor") : Color.white);
            material.SetColor("_EmissionColor", source.HasProperty("_EmissionColor") ? source.GetColor("_EmissionColor") : Color.black);
            var emission = source.HasProperty("_EmissionMap") ? source.GetTexture("_EmissionMap") : null;
            material.SetFloat("_UseEmissionMap", emission ? 1f : 0f);
            // Flags the case where the emission map is the base texture itself.
            material.SetFloat("_EmissionFromBase", emission == source.mainTexture ? 1f : 0f);
            if (emission) { material.SetTexture("_EmissionMap", emission); material.SetTextureScale("_EmissionMap", source.GetTextureScale("_EmissionMap")); material.SetTextureOffset("_EmissionMap", source.GetTextureOffset("_EmissionMap")); }
            material.SetFloat("_Smoothness", source.HasProperty("_Smoothness") ? source.GetFloat("_Smoothness") : 0.05f);
            material.SetFloat("_TexelsPerMeter", 16f);
            // Patch size is 3.5 for ice and lava and 5.5 for every other accepted texture.
            material.SetFloat("_PatchSize", stable ? 3.5f : 5.5f);
            material.SetFloat("_Seed", seed);
            var keyName = source.mainTexture.name;
            // Rotation is disabled for g_snow, g_glass, ice and lava, and _LockRotation is set
            // only for lava.
            material.SetFloat("_Rotate90", keyName == "g_snow" || keyName == "g_glass" || stable ? 0f : 1f);
            material.SetFloat("_LockRotation", keyName == "lava" ? 1f : 0f);
            material.SetFloat("_StableSelection", stable ? 1f : 0f);
            ConfigureGroundStyle(material, keyName);
            // Stored only after full setup, so a cached material is always fully configured.
            byGridSeed[seed] = material;
            return material;
        }

        /// <summary>
        /// Sets the four-step ramp, the source mean and the scales for a known ground key; unknown
        /// keys return before any property is set, leaving the shader's defaults.
        /// </summary>
        static void ConfigureGroundStyle(Material material, string key) {
            string dark, baseColor, light, high;
            Vector3 mean;
            float macroScale, detailStrength;
            switch (key) {
                case "g_grass":
                    dark = "3c8044"; baseColor = "4d9a4c"; light = "62ad55"; high = "7dc263";
                    mean = new Vector3(0.106541f, 0.316848f, 0.084515f); macroScale = 13.0f; detailStrength = 1.0f;
                    break;
                case "g_grassdark":
                    dark = "29603a"; baseColor = "347443"; light = "43874b"; high = "559a55";
                    mean = new Vector3(0.041647f, 0.171571f, 0.055849f); macroScale = 14.0f; detailStrength = 1.0f;
                    break;
                case "g_snow":
                    dark = "aebbd4"; baseColor = "c2cfe6"; light = "d6e1f2"; high = "e8eff9";
                    mean = new Vector3(0.582068f, 0.664001f, 0.819240f); macroScale = 18.0f; detailStrength = 0.50f;
                    break;
                case "g_ash":
                    dark = "322a2d"; baseColor = "42383b"; light = "54484a"; high = "665658";
                    mean = new Vector3(0.066811f, 0.046719f, 0.049155f); macroScale = 16.0f; detailStrength = 0.75f;
                    break;
                case "g_glass":
                    dark = "9c8c7c"; baseColor = "ae9e8c"; light = "c0b09c"; high = "a2a8c0";
                    mean = new Vector3(0.426978f, 0.354700f, 0.289106f); macroScale = 16.0f; detailStrength = 0.75f;
                    break;
                case "g_moss":
                    dark = "344c42"; baseColor = "3e584c"; light = "4a6656"; high = "4a6656";
                    mean = new Vector3(0.045838f, 0.092792f, 0.066103f); macroScale = 9.0f; detailStrength = 0.90f;
                    break;
                case "g_stone":
                    dark = "3a414f"; baseColor = "565c66"; light = "626a74"; high = "707882";
                    mean = new Vector3(0.095295f, 0.112238f, 0.140193f); macroScale = 12.0f; detailStrength = 0.90f;
                    break;
                case "g_void":
                    dark = "44404e"; baseColor = "4e4a5a"; light = "5a5666"; high = "b89ae0";
                    mean = new Vector3(0.093148f, 0.080564f, 0.131924f); macroScale = 11.0f; detailStrength = 0.70f;
                    break;
                case "g_lode_camp":
                    dark = "1b151b"; baseColor = "241c21"; light = "2f2528"; high = "2a2c34";
                    mean = new Vector3(0.024021f, 0.016224f, 0.018121f); macroScale = 12.0f; detailStrength = 0.90f;
                    break;
                case "g_lode_rust":
                    dark = "2b1c1d"; baseColor = "382320"; light = "472c23"; high = "33363f";
                    mean = new Vector3(0.036677f, 0.018971f, 0.018726f); macroScale = 12.0f; detailStrength = 0.90f;
                    break;
                case "g_lode_filings":
                    dark = "0a0b0e"; baseColor = "14161d"; light = "191c23"; high = "303750";
                    mean = new Vector3(0.008581f, 0.010170f, 0.016188f); macroScale = 14.0f; detailStrength = 0.75f;
                    break;
                case "g_lode_loam":
                    dark = "110c0b"; baseColor = "211813"; light = "2a1f19"; high = "352820";
                    mean = new Vector3(0.023108f, 0.015819f, 0.011596f); macroScale = 10.0f; detailStrength = 0.90f;
                    break;
                case "g_lode_rime":
                    dark = "08090d"; baseColor = "11141a"; light = "151920"; high = "1b1f27";
                    mean = new Vector3(0.009720f, 0.012112f, 0.017363f); macroScale = 16.0f; detailStrength = 0.60f;
                    break;
                case "g_lode_flagstone":
                    dark = "130c1f"; baseColor = "26202e"; light = "2f2838"; high = "393143";
                    mean = new Vector3(0.037565f, 0.026683f, 0.055274f); macroScale = 11.0f; detailStrength = 0.80f;
                    break;
                case "g_lode_hullplate":
                    dark = "081015"; baseColor = "0d171e"; light = "122028"; high = "182a33";
                    mean = new Vector3(0.014183f, 0.022572f, 0.030674f); macroScale = 12.0f; detailStrength = 0.80f;
                    break;
                case "g_lode_magnetite":
                    dark = "0c0d12"; baseColor = "1b1d25"; light = "22252e"; high = "30343f";
                    mean = new Vector3(0.012643f, 0.014399f, 0.021443f); macroScale = 12.0f; detailStrength = 0.70f;
                    break;
                default:
                    // dirt, ice, lava and unlisted g_ names stop here with no style settings.
                    return;
            }
            // The current map overrides the per-texture macro scale, e.g. g_grass on Frostfang
            // uses 18 instead of 13, while unlisted maps keep the texture's value. The map is read
            // when the material is built; cached entries are keyed only by source and seed.
            switch (World.Map) {
                case MapId.LumenVale: macroScale = 13; break;
                case MapId.Frostfang: macroScale = 18; break;
                case MapId.Emberfall: macroScale = 16; break;
                case MapId.SunkenMire: macroScale = 10; break;
                case MapId.StarfallWastes: macroScale = 16; break;
                case MapId.GloomrootHollow: macroScale = 9; break;
                case MapId.StormspireHeights: macroScale = 12; break;
                case MapId.ShatteredRift: macroScale = 11; break;
            }
            material.SetFloat("_StyleStrength", 1.0f);
            // Varies with the map's enum value as 101 plus 173 per step, e.g. value 2 gives 447.
            material.SetFloat("_StyleSeed", 101 + (int)World.Map * 173);
            material.SetFloat("_MacroScale", macroScale);
            // The medium scale is the same for every key.
            material.SetFloat("_MediumScale", 2.4f);
            material.SetFloat("_DetailStrength", detailStrength);
            SetLinearRamp(material, "_RampDark", dark);
            SetLinearRamp(material, "_RampBase", baseColor);
            SetLinearRamp(material, "_RampLight", light);
            SetLinearRamp(material, "_RampHigh", high);
            // Only xyz carry the per-key mean; w is 0.
            material.SetVector("_SourceMean", new Vector4(mean.x, mean.y, mean.z, 0f));
        }

        /// <summary>
        /// Parses the hex colour, converts it from gamma to linear space and stores it with alpha
        /// 1.
        /// </summary>
        static void SetLinearRamp(Material material, string property, string hex) {
            var c = Art.Hex(hex).linear;
            material.SetVector(property, new Vector4(c.r, c.g, c.b, 1f));
        }
    }
}
