using Jalsafen;
using Xunit;

/// Loot as a guest Ranger plays it: a sealed curio bought from Orrin drops near his stall and is
/// picked up, the inventory (I, B, Tab) equips and sells it, L cycles the loot filter, and Orrin
/// reforges a worn ring with the gold of the first journey steps.
public class LootTests
{
    [Fact]
    public void OrrinSellsACurioAndOffersReforging()
    {
        var lines = Play.Run("curio.txt", 1860, "1830,1860");
        var bought = lines.At(1830);
        Assert.Contains("Bought a sealed curio (Ring) for 37 gold.", bought);
        Assert.Contains("ORRIN'S CURIOS", bought);
        Assert.Contains(lines.At(1860), t => t.StartsWith("Click an item to re-roll its affix values for 74 gold."));
    }

    [Fact]
    public void OrrinReforgesAWornRingWithTheGoldOfTheFirstSteps()
    {
        var hud = Play.Run("reforge.txt", 3100, "3100").At(3100);
        Assert.Contains(hud, t => t.StartsWith("Reforged ") && t.Contains(": roll quality ") && t.EndsWith("% (74 gold)"));
        Assert.Contains("Reforge on repeat until the roll you want - VIP", hud);   // auto-reforge stays VIP-only
    }

    [Fact]
    public void TheInventoryEquipsThePickedUpItem()
    {
        var lines = Play.Run("inventory-equip.txt", 2240, "2145,2190,2240");
        Assert.Contains(lines, l => l.Text.StartsWith("You picked up: ["));
        Assert.Equal("33", GearScore(lines.At(2145)));
        Assert.True(int.Parse(GearScore(lines.At(2190))) > 33);
        Assert.DoesNotContain("Gear Score", lines.At(2240));   // Tab closed it
    }

    [Fact]
    public void TwoRightClicksSellABackpackItem()
    {
        var hud = Play.Run("salvage.txt", 2170, "2170").At(2170);
        Assert.Contains(hud, t => t.StartsWith("Sold: ") && t.EndsWith(" gold)"));
        Assert.Contains("Gear Score", hud);   // B opened the inventory
    }

    [Fact]
    public void LCyclesTheLootFilter()
    {
        var lines = Play.Run("loot-filter.txt", 920, "780,920");
        Assert.Contains("HIDE COMMON (salvaged into gold)", lines.At(780));
        Assert.Contains("HIDE COMMON + MAGIC (salvaged into gold)", lines.At(920));
    }

    static string GearScore(List<string> hud) => hud[hud.IndexOf("Gear Score") + 1];
}

/// The rules that loot rests on, through the game's own Loot and Inventory.
[Collection("Game statics")]
public class LootRuleTests
{
    [Fact]
    public void GeneratedItemsKeepTheAskedLevelRaritySlotAndRollStats()
    {
        var it = Loot.Generate(12, Rarity.Rare, Slot.Helm);
        Assert.Equal((12, Rarity.Rare, Slot.Helm), (it.ilvl, it.rarity, it.slot));
        Assert.NotEmpty(it.stats);
        Assert.True(it.Score() > 0f);
    }

    [Fact]
    public void TheBagAndTheStashRefuseItemsPastTheirSize()
    {
        var inv = new Inventory();
        for (int i = 0; i < Inventory.StashSize; i++)
        {
            var it = Loot.Generate(1, Rarity.Common);
            Assert.True(inv.Add(it));
            Assert.True(inv.ToStash(it));
        }
        var kept = Loot.Generate(1, Rarity.Common);
        inv.Add(kept);
        Assert.False(inv.ToStash(kept));
        Assert.Equal(Inventory.StashSize, inv.stash.Count);
        while (inv.bag.Count < Inventory.BagSize) Assert.True(inv.Add(Loot.Generate(1, Rarity.Common)));
        Assert.False(inv.Add(Loot.Generate(1, Rarity.Common)));
        Assert.False(inv.FromStash(inv.stash[0]));   // no room in the bag
        Assert.Equal(Inventory.BagSize, inv.bag.Count);
    }

    [Fact]
    public void EquippingSwapsThePreviousPieceBackAndTheWeaponSlotIsNeverEmptied()
    {
        var inv = new Inventory { cls = PlayerClass.Ranger };
        var first = Loot.Generate(3, Rarity.Magic, Slot.Helm);
        var second = Loot.Generate(3, Rarity.Rare, Slot.Helm);
        inv.Add(first); inv.Add(second);
        Assert.True(inv.Equip(first));
        Assert.True(inv.Equip(second));
        Assert.Same(second, inv.Equipped(Slot.Helm));
        Assert.Equal(new[] { first }, inv.bag);
        Assert.True(inv.Equip(second));   // the piece already worn is not put in the bag as well
        Assert.Equal(new[] { first }, inv.bag);
        inv.Unequip(Slot.Helm);
        Assert.Null(inv.Equipped(Slot.Helm));
        var bow = Loot.StarterWeapon(PlayerClass.Ranger);
        Assert.True(inv.Equip(bow));
        inv.Unequip(Slot.Weapon);
        Assert.Same(bow, inv.Equipped(Slot.Weapon));
    }

    [Fact]
    public void AReforgeRerollsOnlyTheAffixValuesAndCostsTwiceTheCurio()
    {
        Assert.Equal(-1f, Loot.AvgRollQuality(Loot.StarterWeapon(PlayerClass.Ranger)));   // nothing to reroll
        Assert.Equal((37, 49), (Curio.Cost(1), Curio.Cost(2)));   // the stall asks twice that: 74 at level 1
        var it = Loot.Generate(5, Rarity.Rare, Slot.Weapon);
        var before = it.stats.ToList();
        Loot.RerollAffixes(it);
        Assert.Equal(before.Select(s => (s.stat, s.implicitStat)), it.stats.Select(s => (s.stat, s.implicitStat)));
        Assert.Equal(before.Where(s => s.implicitStat).Select(s => s.value), it.stats.Where(s => s.implicitStat).Select(s => s.value));
        Assert.True(Loot.AvgRollQuality(it) >= 0f);
        // A power's fixed bonus is no affix: the Gilded Crown keeps its 60 Gold Find and 30 Magic Find.
        var crown = Loot.Mythic(Power.GildedCrown, 10);
        Loot.RerollAffixes(crown);
        Assert.Contains((Stat.GoldFind, 60f), crown.stats.Where(s => s.implicitStat).Select(s => (s.stat, s.value)));
        Assert.Contains((Stat.MagicFind, 30f), crown.stats.Where(s => s.implicitStat).Select(s => (s.stat, s.value)));
    }

    [Fact]
    public void SalvagePaysByLevelAndRarityOnlyForBaggedItems()
    {
        var inv = new Inventory();
        var it = Loot.Generate(10, Rarity.Magic);
        Assert.Equal(UnityEngine.Mathf.RoundToInt((3 + it.ilvl * 2) * (1f + (int)it.rarity * 1.5f)), inv.SalvageValue(it));
        inv.Salvage(it);   // not in the bag: nothing happens
        Assert.Equal(0, inv.gold);
        inv.Add(it);
        inv.Salvage(it);
        Assert.Equal(inv.SalvageValue(it), inv.gold);
        Assert.Empty(inv.bag);
    }
}
