using Jalsafen;
using UnityEngine;
using Xunit;

/// Gear sets are VIP-only: offline (no VIP) the inventory's set chips and the wardrobe open the VIP offer.
public class GearSetTests
{
    [Fact]
    public void WithoutVipTheSetsAndTheWardrobeOpenTheVipOffer()
    {
        var lines = Play.Run("gearsets.txt", 900, "795,830,860,900");
        Assert.Contains("Gear sets - VIP", lines.At(795));
        Assert.Contains("3 saved equipment sets; switch in one click", lines.At(830));
        Assert.DoesNotContain("YOUR VIP BENEFITS", lines.At(860));
        Assert.Contains("Gear Score", lines.At(860));
        Assert.Contains("YOUR VIP BENEFITS", lines.At(900));
    }
}

/// The sets behind that gate (GearSets): wearing a set skips a piece sold since it was stored and wears the
/// rest; the sets belong to the hero that stored them.
[Collection("Game statics")]
public class GearSetRuleTests
{
    [Fact]
    public void ASetWornAfterOneOfItsPiecesWasSoldWearsTheRest()
    {
        var hero = Player.Create(World.Spawn + new Vector3(-30, 0, 30), PlayerClass.Ranger);
        Item Found(Slot s) { var it = Loot.Generate(1, Rarity.Common, s); hero.inv.Add(it); return it; }
        Item helm = Found(Slot.Helm), boots = Found(Slot.Boots);
        hero.inv.Equip(helm); hero.inv.Equip(boots);
        GearSets.Store(hero, 2);
        Item otherHelm = Found(Slot.Helm), otherBoots = Found(Slot.Boots);
        hero.inv.Equip(otherHelm); hero.inv.Equip(otherBoots);
        hero.inv.Salvage(boots);
        Assert.Equal(1, GearSets.Wear(hero, 2));
        Assert.Same(helm, hero.inv.Equipped(Slot.Helm));
        Assert.Same(otherBoots, hero.inv.Equipped(Slot.Boots));
        Assert.Equal(0, GearSets.Wear(hero, 2));

        var next = Player.Create(World.Spawn + new Vector3(-34, 0, 30), PlayerClass.Ranger);
        Assert.False(GearSets.Has(next, 2));
        Assert.False(GearSets.Has(hero, 2));
        UnityEngine.Object.Destroy(hero.gameObject); UnityEngine.Object.Destroy(next.gameObject);
    }
}
