using Jalsafen;
using UnityEngine;
using Xunit;

/// Wearing found armour: the hero's rig is rebuilt from the equipped pieces (Player.BuildLook, then
/// HumanoidRig.Build), and each Common base draws on its blank placeholder model.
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
        var parent = new GameObject("ArmourTests").transform;
        foreach (var slot in new[] { Slot.Helm, Slot.Chest, Slot.Gloves, Slot.Boots })
            for (int b = 1; b <= ReferenceEquipmentCatalog.BaseCount(slot); b++)
            {
                var inv = new Inventory { cls = cls };
                inv.equipped[Slot.Weapon] = Loot.StarterWeapon(cls);
                inv.equipped[Slot.Offhand] = Loot.StarterOffhand(cls);
                var found = Loot.Generate(12, Rarity.Common, slot);
                found.appearanceBase = b;
                inv.equipped[slot] = found;
                ClassKit kit = cls switch { PlayerClass.Warrior => new WarriorKit(), PlayerClass.Duelist => new DuelistKit(),
                    PlayerClass.Taoist => new TaoistKit(), _ => new RangerKit() };
                var style = kit.Style; style.weapon = kit.Weapon; style.offhand = kit.Offhand;
                var rig = HumanoidRig.Build(parent, style, Player.BuildLook(inv));
                Assert.Contains(rig.GetComponentsInChildren<ReferenceItemVisual>(true),
                    v => v.Item == found && v.ModelKey.StartsWith(ReferenceEquipmentCatalog.BaseModelKey(cls, slot, b)));
                UnityEngine.Object.DestroyImmediate(rig.gameObject);
            }
        UnityEngine.Object.DestroyImmediate(parent.gameObject);
    }
}
