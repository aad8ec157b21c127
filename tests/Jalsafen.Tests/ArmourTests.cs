using Jalsafen;
using UnityEngine;
using Xunit;

/// Wearing found armour: equipping a piece rebuilds the hero's rig from the equipped gear (the hero's own
/// Inventory.onChanged → Player.RebuildVisual), and each Common base draws on its blank placeholder model.
[Collection("Game statics")]
public class ArmourTests
{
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
}
