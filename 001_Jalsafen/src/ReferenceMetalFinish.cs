/*
 * Decides whether an equipped piece gets a polished metal look, and rewrites a material to produce
 * it. Eligible filters by weapon kind, glow, texture name and the rarity of the slot's item.
 * CacheToken builds keys from weapon, rarity and optional glint power. Apply moves the material
 * onto a custom shader, carrying over the base texture, tiling and tint, then sets metal,
 * reflection and band values. The shader is found once and kept in a static field.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Jalsafen {
public static class ReferenceMetalFinish {
    public const string ShaderName = "Jalsafen/EquipmentMetal";
    /// <summary>
    /// Shader.Find is called only until a shader has been found.
    /// </summary>
    static Shader shader;

    public static bool Eligible(HumanoidStyle style, GearLook gear, string slot,
        string texture, out Rarity rarity) {
        rarity = Rarity.Common;
        // Staves, equipment not specified, and any visible body glow are all excluded.
        if (style.weapon == WeaponKind.Staff || !gear.equipmentSpecified ||
            style.bodyGlow.maxColorComponent > 0.001f) return false;
        if (style.weapon != WeaponKind.Bow && style.weapon != WeaponKind.Sword && style.weapon != WeaponKind.Dagger) return false;
        // Only the listed texture names or an era metal texture qualify.
        if (texture != "ref05_gold" && texture != "ref05_steel" &&
            texture != "ref05_quality_bronze" && texture != "ref05_quality_steel_blue" &&
            texture != "ref05_quality_obsidian" &&
            !GearStyle.IsEraMetal(texture)) return false;
        // An unknown slot name gives null, which makes the piece ineligible.
        Item item = slot == "head" ? gear.helmItem : slot == "chest" ? gear.chestItem :
            slot == "hands" ? gear.handsItem : slot == "feet" ? gear.feetItem :
            slot == "weapon" ? gear.weaponItem :
            slot == "offhand" ? gear.offhandItem : null;
        // Rarities from Magic to Mythic inclusive pass, by enum order. On every false return the
        // rarity output stays Common.
        if (item == null || item.rarity < Rarity.Magic || item.rarity > Rarity.Mythic)
            return false;
        rarity = item.rarity;
        return true;
    }

    public static string CacheToken(HumanoidStyle style, Rarity rarity) =>
        "|PolishedRWD3|" + style.weapon + "|" + rarity;

    public static Item ItemFor(GearLook gear, string slot) => slot == "head" ? gear.helmItem :
        slot == "chest" ? gear.chestItem : slot == "hands" ? gear.handsItem :
        slot == "feet" ? gear.feetItem : slot == "weapon" ? gear.weaponItem :
        slot == "offhand" ? gear.offhandItem : null;

    /// <summary>
    /// A positive glint power is appended with two decimals in invariant culture, for example 0.5
    /// gives "|glint16|0.50". Zero power leaves the base key unchanged.
    /// </summary>
    public static string CacheToken(HumanoidStyle style, Rarity rarity, Item item) {
        ItemLook16.Glint(rarity, ItemLook16.Ascendant(item), out float power, out _);
        return CacheToken(style, rarity) + (power > 0
            ? "|glint16|" + power.ToString("0.00", CultureInfo.InvariantCulture) : "");
    }
    public static void Apply(Material material, string texture, string alloy,
        HumanoidStyle style, Rarity rarity, Item item) {
        // The base finish is applied first. The glint is added only for positive power on a shader
        // that has _Glint.
        Apply(material, texture, alloy, style, rarity);
        ItemLook16.Glint(rarity, ItemLook16.Ascendant(item), out float power, out float speed);
        if (power <= 0 || !material.HasProperty("_Glint")) return;
        material.SetFloat("_Glint", power);
        material.SetFloat("_GlintSpeed", speed);
        // The phase is offset by the rarity's enum value, so a value of 3 gives 1.11.
        material.SetFloat("_GlintPhase", (int)rarity * 0.37f);
    }

    public static void Apply(Material material, string texture, string alloy,
        HumanoidStyle style, Rarity rarity) {
        // Throws rather than returning, so callers must check the weapon kind before calling
        // Apply.
        if (style.weapon == WeaponKind.Staff)
            throw new InvalidOperationException("Taoist materials cannot use the RWD metal finish.");
        if (!shader) shader = Shader.Find(ShaderName);
        if (!shader || !shader.isSupported)
            throw new InvalidOperationException("Required equipment shader unavailable: " + ShaderName);
        // Texture, tiling and tint are read before the shader swap and written back afterward. The
        // texture goes to both _BaseMap and _MainTex.
        Texture base0 = material.GetTexture("_BaseMap");
        Vector2 scale = material.GetTextureScale("_BaseMap");
        Vector2 offset = material.GetTextureOffset("_BaseMap");
        Color paint = material.GetColor("_BaseColor");
        bool gold = alloy == "gold", bronze = alloy == "bronze";
        bool obsidian = texture == "ref05_quality_obsidian";
        bool mythic = rarity == Rarity.Mythic, rareBody = rarity == Rarity.Rare;
        material.shader = shader;
        material.SetTexture("_BaseMap", base0);
        material.SetTexture("_MainTex", base0);
        material.SetTextureScale("_BaseMap", scale);
        material.SetTextureOffset("_BaseMap", offset);
        // Gold and bronze keep 65% of the original tint, others 40%. For example, red (1,0,0) on
        // steel becomes (1, 0.6, 0.6).
        paint = Color.Lerp(Color.white, paint, gold || bronze ? 0.65f : 0.4f);
        material.SetColor("_BaseColor", paint);
        material.SetColor("_Color", paint);
        // Obsidian takes precedence over the alloy.
        float metallic = obsidian ? 0.62f : bronze ? 0.9f : gold ? 0.95f : 0.97f;
        // Rare is tested first, so a rare obsidian piece gets 0.64.
        float smooth = rareBody ? 0.64f : obsidian ? 0.76f : mythic ? 0.79f : 0.73f;
        material.SetFloat("_Metallic", metallic);
        material.SetFloat("_Smoothness", smooth);
        material.SetFloat("_Glossiness", smooth);
        material.SetFloat("_PaintGloss", obsidian ? 0.08f : 0.12f);
        material.SetFloat("_ReflectionStrength", rareBody ? 0.88f : mythic ? 1.18f : 1.1f);
        // Bows tilt negative, daggers positive, and swords stay at 0.
        material.SetFloat("_BandTilt", style.weapon == WeaponKind.Bow ? -0.13f :
            style.weapon == WeaponKind.Dagger ? 0.13f : 0);
        material.SetFloat("_BandWidth", rareBody ? 0.18f : mythic ? 0.12f : 0.15f);
        // Hex colours are converted to linear and passed to the shader as vectors.
        material.SetVector("_ReflectionGround", (Vector4)Art.Hex(obsidian ? "b0bada" :
            gold || bronze ? "c7b28a" : "9daac0").linear);
        material.SetVector("_ReflectionShadow", (Vector4)Art.Hex(obsidian ? "485474" :
            gold || bronze ? "665068" : "56687f").linear);
        material.SetVector("_ReflectionMiddle", (Vector4)Art.Hex(gold || bronze ? "b2b8c9" : "98abc5").linear);
        material.SetVector("_ReflectionSky", (Vector4)Art.Hex("d1e2f0").linear);
        material.SetVector("_ReflectionKey", (Vector4)(Art.Hex(gold || bronze ? "fff4dc" : "edf7ff").linear * (rareBody ? 1.12f : 1.35f)));
        // Emission colour is black while the _EMISSION keyword stays enabled.
        material.SetColor("_EmissionColor", Color.black);
        // Keep specular highlights and environment reflections switched on.
        material.SetFloat("_SpecularHighlights", 1);
        material.SetFloat("_EnvironmentReflections", 1);
        material.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
        material.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
        material.EnableKeyword("_EMISSION");
    }
}
}
