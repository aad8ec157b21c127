/*
 * Swaps the login and character-list state for three fixed sample characters, but only while the
 * fixture is on and either ArtAssets.ValidationMode or Online.LocalArtReview is true. Setup writes
 * the shared Online and Game fields, using Row to build each character with serialized save data.
 * Enter and SignOut act only while Active and return false otherwise.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
  // Local fixture for selection-screen review. It replaces the login/character
  // transport with a fixed set of sample characters.
  public static class HeroSelectionReview {
    static bool fixture;
    /// <summary>
    /// The flags are checked again on each read, so clearing them turns off Active even while
    /// fixture is set.
    /// </summary>
    public static bool Active => fixture && (ArtAssets.ValidationMode || Online.LocalArtReview);
    public static void SetFixture(bool enabled) => fixture = enabled && (ArtAssets.ValidationMode || Online.LocalArtReview);
    public static void Setup() {
      // Nothing else changes when neither review flag is set.
      SetFixture(true); if (!Active) return;
      Online.Token = null; Online.Guest = true; Online.UserName = "Nova";
      var rows = new List<Online.CharRow>();
      rows.Add(Row(0, "Nova", PlayerClass.Ranger, 66, Rarity.Mythic));
      rows.Add(Row(1, "Pell", PlayerClass.Ranger, 4, Rarity.Rare, 1));
      rows.Add(Row(2, "Quill", PlayerClass.Ranger, 2, Rarity.Common, 1));
      Online.Chars = rows; Online.CharsLoading = false; Online.CharsError = "";
      Game.ChoosingClass = true; Game.Paused = false; Game.PendingMigration = false;
    }
    public static Online.CharRow Row(int slot, string name, PlayerClass cls, int level, Rarity rarity, int visualBase = 3) {
      var items = new List<CharSave.SItem>();
      foreach (Slot s in new[] { Slot.Weapon, Slot.Offhand, Slot.Helm, Slot.Chest, Slot.Gloves, Slot.Boots }) {
        // A Soulreaper gets five items, because the offhand is skipped.
        if (s == Slot.Offhand && cls == PlayerClass.Soulreaper) continue;
        // The appearance base is clamped between 1 and the catalog's base count for that slot.
        items.Add(new CharSave.SItem { n = "Local " + rarity + " " + s, slot = (int)s, rar = (int)rarity,
          ilvl = level, fc = (int)cls, eq = true, tier = 3, appearanceBase = Mathf.Clamp(visualBase, 1, ReferenceEquipmentCatalog.BaseCount(s)),
          r = 1, g = 1, b = 1, a = 1, st = new CharSave.SStat[0] });
      }
      var data = new CharSave.Data { cls = (int)cls, level = level, map = "LumenVale", items = items.ToArray(), safe = true };
      // Ids are 9000 plus the slot, and data holds the save as JSON.
      return new Online.CharRow { id = 9000 + slot, slot = slot, name = name, cls = cls.ToString(), level = level,
        map = "LumenVale", data = JsonUtility.ToJson(data), updated = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
    }
    public static bool Enter(Online.CharRow row) { if (!Active) return false; Game.EnterCharacter(row); return true; }
    public static bool SignOut() {
      if (!Active) return false;
      // This clears fixture directly and returns to class choice.
      fixture = false; Online.UserName = null; Online.Chars = null; Game.ChoosingClass = true; return true;
    }
  }
}
