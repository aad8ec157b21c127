/*
 * Encodes a player's six visible equipment slots as six integers and rebuilds a GearLook from
 * them, so local and remote paperdolls read the same compact payload. Fill packs each equipped
 * item's base index, rarity, tier, dye palette index, power, element, era and design into bit
 * fields of one word. Valid checks those fields against catalog limits, and TryDecode turns valid
 * words back into placeholder Items, tints, glows, ranks and auras. The remaining types hold data:
 * an item-visual binding, weapon anchors, a morph parameter set, and ReferenceEquipmentSpec, which
 * derives model keys and cape, orb and quality-replacement flags from class, slot and quality, and
 * maps part names to model keys.
 */
using System;
using UnityEngine;

namespace Jalsafen
{
public static class ReferenceAppearance
{
    /// <summary>
    /// Valid rejects any payload tagged with a different version outright.
    /// </summary>
    public const int Version = 1;
    public const int SlotCount = 6;
    /// <summary>
    /// Largest allowed word, 2^30 - 1: design occupies bits 28-29, so bits 30 and 31 must stay
    /// clear.
    /// </summary>
    public const int MaxWord = 1073741823;

    // Packs each of the six visible body slots into one word; an empty slot
    // is written as 0.
    public static void Fill(Player player, int[] words)
    {
        // Throws rather than resizing, because the caller owns the array; Capture allocates
        // exactly six.
        if (words == null || words.Length != SlotCount)
            throw new ArgumentException("Appearance needs six slots.", nameof(words));
        // The dye is stored as a 7-bit palette index in bits 8-14, which holds at most 128
        // entries; a larger palette would spill into the power bits.
        if (ReferenceEquipmentCatalog.PaletteCount > 128)
            throw new InvalidOperationException("Appearance v1 dye table capacity exceeded.");
        // Bit layout per word: base index 0-2, rarity 3-5 (clamped 0-4), tier 6-7 (0-3), palette
        // 8-14, power 15-21 (0-127), element 22-24 (0-5), era 25-27, design 28-29. Base index,
        // palette, era and design are not clamped here, so they depend on the catalog staying
        // within those widths.
        for (int i = 0; i < SlotCount; i++) {
            // A null or destroyed player yields six zero words, the same as six empty slots.
            Item it = player ? player.inv.Equipped((Slot)i) : null;
            if (it == null) { words[i] = 0; continue; }
            ReferenceEquipmentSpec spec = ReferenceEquipmentCatalog.Resolve(it, player.cls, (Slot)i);
            int era = (int)GearStyle.EraOf(it);
            // Shifts bind tighter than the ORs, so each clamped field lands in its own bits.
            // Example: base 2, rarity 3, tier 1, all else 0 gives 2 | 24 | 64 = 90.
            words[i] = spec.BaseIndex
                     | Mathf.Clamp((int)it.rarity, 0, 4) << 3
                     | Mathf.Clamp(it.tier, 0, 3) << 6
                     | ReferenceEquipmentCatalog.PaletteIndex(it.dye) << 8
                     | Mathf.Clamp((int)it.power, 0, 127) << 15
                     | Mathf.Clamp((int)it.ElementOf, 0, 5) << 22
                     | era << 25
                     | spec.Design << 28;
        }
    }

    public static int[] Capture(Player player) { int[] w = new int[SlotCount]; Fill(player, w); return w; }

    public static bool Same(int[] a, int[] b)
    {
        // Two null arrays also count as different, so a missing snapshot always compares as
        // changed.
        if (a == null || b == null || a.Length != SlotCount || b.Length != SlotCount) return false;
        for (int i = 0; i < SlotCount; i++) if (a[i] != b[i]) return false;
        return true;
    }

    public static bool Valid(int version, int[] words)
    {
        if (version != Version || words == null || words.Length != SlotCount) return false;
        for (int i = 0; i < SlotCount; i++) {
            int w = words[i];
            // The low three bits hold the base index, and zero marks an empty slot.
            int bi = w & 7;
            // Tier, palette and power are not range-checked here; TryDecode maps an unknown power
            // to None. A word with base index 0 must be entirely 0, so an empty slot cannot carry
            // stray bits. Example: 24 (rarity 3, base 0) fails.
            if (w < 0 || w > MaxWord || bi > ReferenceEquipmentCatalog.BaseCount((Slot)i)
                || ((w >> 3) & 7) > 4 || ((w >> 22) & 7) > 5 || ((w >> 25) & 7) >= GearStyle.EraStart.Length
                || ((w >> 28) & 3) > 2
                || (bi == 0 && w != 0)) return false;
        }
        return true;
    }

    // One read path for local and remote paperdolls. It validates the payload
    // but does not consult the local inventory cache.
    public static bool TryDecode(int version, int[] words, PlayerClass cls, out GearLook gear)
    {
        gear = GearLook.Empty;
        // The class must be one of the values 0-5. On failure, gear stays GearLook.Empty with
        // equipmentSpecified unset.
        if ((int)cls < 0 || (int)cls > 5 || !Valid(version, words)) return false;
        gear.equipmentSpecified = true;
        Rarity aura = Rarity.Common;
        for (int i = 0; i < SlotCount; i++) {
            int w = words[i];
            int bi = w & 7;
            Item it = null;
            Color tint = Color.white, glow = Color.black;
            // These are the empty-slot defaults: no item, white tint, black glow, tier -1, rank 0
            // and the Physical element.
            int tr = -1;
            int rank = 0;
            Element element = Element.Physical;
            if (bi > 0) {
                int pr = (w >> 15) & 127;
                // Power numbers outside the enum fall back to None instead of failing the decode.
                Power pow = Enum.IsDefined(typeof(Power), pr) ? (Power)pr : Power.None;
                Rarity rr = (Rarity)((w >> 3) & 7);
                tr = (w >> 6) & 3;
                tint = ReferenceEquipmentCatalog.PaletteColour((w >> 8) & 127);
                int ele = (w >> 22) & 7;
                element = Enum.IsDefined(typeof(Element), ele) ? (Element)ele : Element.Physical;
                // The rebuilt Item is a placeholder carrying only what the word encodes. Its item
                // level comes from the era through GearStyle.LevelOf.
                it = new Item {
                    name = "Remote equipment", slot = (Slot)i, anyClass = false, forClass = cls,
                    appearanceBase = bi, rarity = rr, tier = tr, dye = tint,
                    power = pow,
                    ilvl = GearStyle.LevelOf((GearEra)((w >> 25) & 7)),
                    visualDesign = (w >> 28) & 3
                };
                // Glow precedence: a power colour (x1.6 for Mythic, else x1.1) comes first. Next
                // is a non-Physical element at rarity 1 or higher (x1.2 from Rare up, else x0.7).
                // Otherwise the glow is black.
                glow = pow != Power.None
                    ? Loot.PowerColor(pow) * (rr == Rarity.Mythic ? 1.6f : 1.1f)
                    : element != Element.Physical && (int)rr >= 1
                        ? Elements.Color(element) * ((int)rr >= (int)Rarity.Rare ? 1.2f : 0.7f)
                        : Color.black;
                rank = rr == Rarity.Mythic ? 2 : rr == Rarity.Legendary ? 1 : 0;
                // Ranked weapons and off-hands always glow, falling back to
                // the power or item colour.
                Color shapeGlow = glow;
                // shapeGlow, saved just above, keeps the glow from before this fallback, so the
                // aura below never picks up the fallback colour.
                if (i < 2 && rank > 0 && glow == Color.black)
                    glow = pow != Power.None ? Loot.PowerColor(pow) : it.Color;
                // A powered item with no encoded element counts as Arcane, which changes the
                // weapon and off-hand element fields set below.
                if (pow != Power.None && element == Element.Physical) element = Element.Arcane;
                // Legendary and Mythic items feed the aura: the highest rarity
                // takes the first aura, the previous one becomes the second.
                if ((int)rr >= (int)Rarity.Legendary) {
                    gear.auraCount++; gear.auraMythic |= rr == Rarity.Mythic;
                    // The aura colour prefers the unscaled power colour, then the shape glow, then
                    // the item's own colour.
                    Color a = pow != Power.None ? Loot.PowerColor(pow) : shapeGlow;
                    if (a == Color.black) a = it.Color;
                    // Example: a Legendary weapon followed by a Mythic chest gives aura = chest
                    // and aura2 = weapon. In the reverse order the Mythic keeps aura, and the
                    // Legendary fills aura2 only if it is still black. An equal rarity takes over
                    // aura and pushes the old one to aura2.
                    if ((int)rr >= (int)aura) {
                        if (gear.aura != Color.black) gear.aura2 = gear.aura;
                        aura = rr; gear.aura = a;
                    }
                    else if (gear.aura2 == Color.black) gear.aura2 = a;
                }
            }
            switch ((Slot)i) {
            // Weapon and off-hand tiers are clamped to 0, so an empty slot reports 0; armour tiers
            // below keep -1 for empty.
            case Slot.Weapon: gear.weaponItem = it; gear.weaponTier = Mathf.Max(0, tr); gear.weaponTint = tint; gear.weaponGlow = glow; gear.weaponElement = element; gear.weaponRank = rank; break;
            case Slot.Offhand: gear.offhandItem = it; gear.offTier = Mathf.Max(0, tr); gear.offTint = tint; gear.offGlow = glow; gear.offElement = element; gear.offRank = rank; break;
            case Slot.Helm: gear.helmItem = it; gear.helmTier = tr; gear.helmTint = tint; gear.helmGlow = glow; break;
            case Slot.Chest: gear.chestItem = it; gear.chestTier = tr; gear.chestTint = tint; gear.chestGlow = glow; break;
            case Slot.Gloves: gear.handsItem = it; gear.handsTier = tr; gear.handsTint = tint; gear.handsGlow = glow; break;
            case Slot.Boots: gear.feetItem = it; gear.feetTier = tr; gear.feetTint = tint; gear.feetGlow = glow; break;
            }
        }
        return true;
    }
}

// Marker binding a built item visual to its item, slot and model keys.
public sealed class ReferenceItemVisual : MonoBehaviour
{
    public Item Item { get; private set; }
    public Slot Slot { get; private set; }
    public string ModelKey { get; private set; }
    public string FamilyModelKey { get; private set; }
    /// <summary>
    /// Bind is internal and the setters are private, so only this assembly can change the binding.
    /// familyModel defaults to null.
    /// </summary>
    internal void Bind(Item item, Slot slot, string model, string familyModel = null) { Item = item; Slot = slot; ModelKey = model; FamilyModelKey = familyModel; }
}

public readonly struct ReferenceEquipmentAnchors
{
    public readonly ReferenceEquipmentSocket Socket;
    public readonly Vector3 Grip;
    public readonly Vector3 Tip;
    public readonly Vector3 IdleEuler;
    public readonly Vector3 StringTop;
    public readonly Vector3 StringBottom;
    public readonly bool HasString;
    /// <summary>
    /// The optional arguments default to zero vectors and HasString false, for anchors without a
    /// string.
    /// </summary>
    public ReferenceEquipmentAnchors(
        ReferenceEquipmentSocket socket, Vector3 grip, Vector3 tip, Vector3 idleEuler = default(Vector3),
        Vector3 stringTop = default(Vector3), Vector3 stringBottom = default(Vector3), bool hasString = false)
    { Socket = socket; Grip = grip; Tip = tip; IdleEuler = idleEuler; StringTop = stringTop; StringBottom = stringBottom; HasString = hasString; }
}

public readonly struct ReferenceEquipmentMorph
{
    public readonly float AnchorY, ExtentY, Direction, Length, WidthTop, WidthEnd, Depth, HemSlope, Spread;
    public readonly float MinY, MaxY, EnabledMinY, EnabledMaxY, FadeY, UpperLength;
    /// <summary>
    /// This is a plain value holder. Its fifteen arguments are copied positionally, so callers must
    /// match the parameter order exactly.
    /// </summary>
    public ReferenceEquipmentMorph(
        float anchorY, float extentY, float direction, float length,
        float widthTop, float widthEnd, float depth, float hemSlope, float spread,
        float minY, float maxY, float enabledMinY, float enabledMaxY,
        float fadeY, float upperLength)
    {
        AnchorY = anchorY; ExtentY = extentY; Direction = direction; Length = length;
        WidthTop = widthTop; WidthEnd = widthEnd; Depth = depth; HemSlope = hemSlope; Spread = spread;
        MinY = minY; MaxY = maxY; EnabledMinY = enabledMinY; EnabledMaxY = enabledMaxY;
        FadeY = fadeY; UpperLength = upperLength;
    }
}

public readonly struct ReferenceEquipmentSpec
{
    public readonly bool Present;
    public readonly bool HasCape;
    public readonly bool UsesOrb;
    public readonly bool LegacyFallback;
    public readonly bool UsesQualityReplacement;
    public readonly bool EraCut;
    public readonly GearEra Era;
    public readonly int Design;
    public readonly PlayerClass Class;
    public readonly Slot Slot;
    public readonly int BaseIndex;
    public readonly string Family, BaseModelKey;
    public readonly string ModelKey;
    public readonly ReferenceEquipmentQuality Quality;
    public readonly ReferenceEquipmentFinish Finish;
    public readonly ReferenceEquipmentCoverage Coverage;
    public readonly ReferenceEquipmentDye DyeChannels;
    public readonly ReferenceEquipmentAnchors Anchors;
    public readonly Power Power;
    /// <summary>
    /// This is the empty spec: Present is false, BaseIndex is 0 and every key is null, so PartKey
    /// and QualityPartKey return null for it.
    /// </summary>
    internal ReferenceEquipmentSpec(PlayerClass cls, Slot slot)
    { Present = HasCape = UsesOrb = LegacyFallback = UsesQualityReplacement = EraCut = false; Class = cls; this.Slot = slot; BaseIndex = 0; BaseModelKey = Family = ModelKey = null; Quality = ReferenceEquipmentQuality.Common; Finish = ReferenceEquipmentFinish.Cloth; Coverage = ReferenceEquipmentCoverage.None; DyeChannels = ReferenceEquipmentDye.None; Anchors = default(ReferenceEquipmentAnchors); Power = Power.None; Era = GearEra.Rustic; Design = 0; }
    internal ReferenceEquipmentSpec(
        PlayerClass cls, Slot slot, int index, string family,
        ReferenceEquipmentQuality quality, ReferenceEquipmentFinish finish,
        ReferenceEquipmentCoverage coverage,
        ReferenceEquipmentDye dye, Power power, bool legacy,
        bool eraCut = false, GearEra era = GearEra.Rustic, int design = 0)
    {
        Era = era; Design = design;
        Present = true; Class = cls; Slot = slot; BaseIndex = index; Family = family;
        Quality = quality; Finish = finish; Coverage = coverage;
        DyeChannels = dye; Power = power; LegacyFallback = legacy;
        // Era cuts and quality replacement apply only to the slots from Helm to Boots by enum
        // order. An era cut always wins over quality replacement.
        EraCut = eraCut && slot >= Slot.Helm && slot <= Slot.Boots;
        UsesQualityReplacement = !EraCut && quality >= ReferenceEquipmentQuality.Magic
            && slot >= Slot.Helm && slot <= Slot.Boots;
        // BaseModelKey is set before ModelKey, which reuses it for era cuts.
        BaseModelKey = ReferenceEquipmentCatalog.BaseModelKey(cls, slot, index);
        HasCape = slot == Slot.Chest && (cls == PlayerClass.Ranger || cls == PlayerClass.Duelist);
        UsesOrb = slot == Slot.Offhand && cls == PlayerClass.Taoist && index > 1;
        ModelKey = EraCut ? BaseModelKey : ReferenceEquipmentCatalog.ModelKey(cls, slot, index, quality, power);
        // Anchors comes last because it depends on UsesOrb, which is true only for Taoist
        // off-hands above base index 1.
        Anchors = ReferenceEquipmentCatalog.Anchors(cls, slot, UsesOrb);
    }
    /// <summary>
    /// Common quality, and any other value not listed, maps to null.
    /// </summary>
    public string QualityKey { get { switch (Quality) { case ReferenceEquipmentQuality.Magic: return "q_magic"; case ReferenceEquipmentQuality.Rare: return "q_rare"; case ReferenceEquipmentQuality.Legendary: return "q_legend"; case ReferenceEquipmentQuality.Mythic: return "q_mythic"; default: return null; } } }
    public string QualityPartKey(string part = null) { return Present ? ReferenceEquipmentCatalog.QualityPartKey(Class, Slot, Quality, part) : null; }
    public string FamilyInsertKey(string part = null) { return ReferenceEquipmentCatalog.FamilyInsertKey(this, part); }
    public string PartKey(string part)
    {
        if (!Present) return null;
        if (Slot == Slot.Chest) {
            // Only Ranger and Duelist chests carry a cape; others get null rather than an error.
            if (part == "cape" && !HasCape) return null;
            // The ranger draw sleeve is split into upper and lower arm parts.
            if (Class == PlayerClass.Ranger && part == "arm_r")
                throw new ArgumentException("Ranger draw sleeve uses arm_r_upper and arm_r_lower.", nameof(part));
            // Example: ModelKey "m" with part "torso" gives "m_torso"; under quality replacement
            // the part goes to the quality key instead. Ranger also accepts the split sleeve
            // parts, and accepts arm_l_lower only under quality replacement.
            if (part == "torso" || part == "hips" || part == "arm_l" || part == "arm_r" || part == "cape"
                || (Class == PlayerClass.Ranger && (part == "arm_r_upper" || part == "arm_r_lower"
                    || (UsesQualityReplacement && part == "arm_l_lower"))))
                return UsesQualityReplacement ? QualityPartKey(part) : ModelKey + "_" + part;
        } else if (Slot == Slot.Gloves || Slot == Slot.Boots) {
            // Under quality replacement, both hands or both feet share one quality key with no
            // part. Otherwise the side is appended, so "m" with "l" gives "m_l".
            if (part == "l" || part == "r") return UsesQualityReplacement ? QualityPartKey() : ModelKey + "_" + part;
        }
        // Any other slot or part throws, including every helm, weapon and off-hand part and any
        // unlisted chest part.
        throw new ArgumentException("Invalid equipment module part: " + Slot + "/" + part, nameof(part));
    }
}
}
