using Jalsafen;
using UnityEngine;
using Xunit;

/// Wearing found gear: equipping a piece rebuilds the hero's rig from the equipped gear (the hero's own
/// Inventory.onChanged → Player.RebuildVisual). Each Common base draws on its blank placeholder model; gear above
/// Common draws on the blank quality models, named weapon models and 32×32 textures that the character art requires.
[Collection("Game statics")]
public class ArmourTests
{
    static readonly Slot[] Worn = { Slot.Weapon, Slot.Offhand, Slot.Helm, Slot.Chest, Slot.Gloves, Slot.Boots };

    [Theory]
    [InlineData(PlayerClass.Ranger)]
    [InlineData(PlayerClass.Warrior)]
    [InlineData(PlayerClass.Duelist)]
    [InlineData(PlayerClass.Taoist)]
    public void FoundCommonArmourOfEveryBaseIsWornOnTheRig(PlayerClass cls)
    {
        var hero = Player.Create(World.Spawn + new Vector3(-30, 0, 30), cls);
        foreach (var slot in new[] { Slot.Helm, Slot.Chest, Slot.Gloves, Slot.Boots })
            for (int b = 1; b <= ReferenceEquipmentCatalog.BaseCount(slot); b++)
            {
                var found = Loot.Generate(12, Rarity.Common, slot);
                found.appearanceBase = b;
                Assert.True(hero.inv.Equip(found));
                Assert.Contains(hero.rig.GetComponentsInChildren<ReferenceItemVisual>(true),
                    v => v.Item == found && v.ModelKey.StartsWith(ReferenceEquipmentCatalog.BaseModelKey(cls, slot, b)));
            }
        UnityEngine.Object.Destroy(hero.gameObject);
    }

    [Fact]
    public void ABoughtBowAboveCommonIsEquipped()
    {
        var lines = Play.Run("equip-above-common.txt", 2190, "2145,2190");
        Assert.Contains("Bought a sealed curio (Bow) for 37 gold.", lines.At(2145));
        Assert.Contains("Lv. 1  ·  Common Bow", lines.At(2145));
        Assert.Equal("33", GearScore(lines.At(2145)));
        Assert.Contains(lines.At(2190), t => System.Text.RegularExpressions.Regex.IsMatch(t, @"^Lv\. \d+  ·  (Magic|Rare|Legendary) Bow$"));
        Assert.True(int.Parse(GearScore(lines.At(2190))) > 33);
    }

    static string GearScore(List<string> hud) => hud[hud.IndexOf("Gear Score") + 1];

    /// Every rarity above Common, of every base and design (the third is drawn as the quality replacement), with a
    /// legendary power that the class can wear in that slot (a Ranger quiver has none).
    [Theory]
    [InlineData(PlayerClass.Ranger)]
    [InlineData(PlayerClass.Warrior)]
    [InlineData(PlayerClass.Duelist)]
    [InlineData(PlayerClass.Taoist)]
    [InlineData(PlayerClass.Soulreaper)]
    [InlineData(PlayerClass.Awakened)]
    public void FoundGearAboveCommonIsWornOnTheRig(PlayerClass cls)
    {
        var hero = Player.Create(World.Spawn + new Vector3(-30, 0, 30), cls);
        foreach (var slot in Worn)
            foreach (var rarity in new[] { Rarity.Magic, Rarity.Rare, Rarity.Legendary, Rarity.Mythic })
            {
                var power = rarity != Rarity.Legendary ? Power.None : Enum.GetValues<Power>().FirstOrDefault(p => p != Power.None
                    && Loot.Def(p).slot == slot && !Loot.Def(p).mythic && (Loot.Def(p).anyClass || Loot.Def(p).cls == cls));
                if (rarity == Rarity.Legendary && power == Power.None) continue;
                for (int b = 1; b <= ReferenceEquipmentCatalog.BaseCount(slot); b++)
                    for (int design = 0; design < 3; design++)
                    {
                        Item found;
                        do found = Loot.Generate(12, rarity, slot, power); while (!found.CanUse(cls));   // a weapon may be another class's
                        found.appearanceBase = b;
                        found.visualDesign = design;
                        Assert.True(hero.inv.Equip(found));
                        // The Soulreaper's scythe and lantern and the Awakened's blade and bracer are drawn from code;
                        // the Soulreaper's armour is its reaper kit, which falls back to the plain look when a build throws.
                        if (cls <= PlayerClass.Taoist || slot >= Slot.Helm)
                            Assert.Contains(hero.rig.GetComponentsInChildren<ReferenceItemVisual>(true), v => v.Item == found
                                && (cls != PlayerClass.Soulreaper || v.transform.parent.name == "ReaperGear"));
                    }
            }
        UnityEngine.Object.Destroy(hero.gameObject);
    }
}
