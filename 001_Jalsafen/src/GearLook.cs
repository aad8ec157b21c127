/*
 * Holds the item, tier, tint and glow for each equipment slot, along with aura colors and counts,
 * and offers a preset empty value.
 */
using UnityEngine;

namespace Jalsafen {
public struct GearLook {
  public bool equipmentSpecified;
  public int itemAura17;
  public Item weaponItem, offhandItem, helmItem, chestItem, handsItem, feetItem;
  public int weaponTier; public Color weaponTint, weaponGlow; public Element weaponElement;
  public int offTier; public Color offTint, offGlow; public Element offElement;
  public int offRank;
  public int helmTier; public Color helmTint, helmGlow;
  public int chestTier; public Color chestTint, chestGlow;
  public int handsTier; public Color handsTint, handsGlow;
  public int feetTier; public Color feetTint, feetGlow;
  public Color aura, aura2; public int auraCount;
  public bool auraMythic;
  public int weaponRank;
  /// <summary>
  /// Builds a new value on each call: the armor-slot tiers start at -1 while the weapon and offhand
  /// tiers start at 0, the two tints are white, and the listed glows and aura are black.
  /// </summary>
  public static GearLook Empty => new GearLook { weaponTier=0, weaponTint=Color.white, offTier=0, offTint=Color.white,
    helmTier=-1, chestTier=-1, handsTier=-1, feetTier=-1, aura=Color.black, weaponGlow=Color.black, offGlow=Color.black,
    helmGlow=Color.black, chestGlow=Color.black };
}
}
