using Jalsafen;
using Xunit;

/// Progression: talents (T), feats (J), pets, the journey (tutorial and chest), renown, activities and Pip (P),
/// each from the game's start.
public class ProgressionTests
{
    [Fact]
    public void TalentBoardOpensWithTAndClosesWithEsc()
    {
        var lines = Play.Run("talents.txt", 1040, "960,1040");
        var open = lines.At(960);
        Assert.Contains("One choice per tier. Swap freely anywhere - just not in the middle of a fight.", open);
        Assert.Contains("Fleetfoot", open);
        Assert.Contains("T or Esc to close", open);
        Assert.Contains("Lv 5: talent tier 1 opens", lines.At(1040));
        Assert.DoesNotContain("Fleetfoot", lines.At(1040));
    }

    [Fact]
    public void FeatsBookCountsTheHerosProgress()
    {
        var hud = Play.Run("feats.txt", 1000, "1000").At(1000);
        Assert.Contains("0 / 28 earned", hud);
        Assert.Contains("Seasoned", hud);
        Assert.Contains("1 / 10", hud);        // Seasoned: reach level 10
        Assert.Contains("26 / 10000", hud);    // Hoarder: the daily gift's gold
        Assert.Contains("J or Esc: close", hud);
    }

    [Fact]
    public void JourneyChapterOneEndsWithTheChestOpened()
    {
        var lines = Play.Run("journey.txt", 1800, "1000,1250,1480,1800");
        Assert.Contains("Your hero always faces the mouse - move and aim at the same time.", lines.At(1000));
        Assert.Contains("Dash out of danger. Dodge right as a hit lands for a Perfect Dodge.", lines.At(1250));
        Assert.Contains("A chest falls from the sky - walk up to it", lines.At(1480));
        var hud = lines.At(1800);
        Assert.Contains(hud, l => l.StartsWith("You picked up: ["));
        Assert.Contains("114", hud);          // gold: 26 from the daily gift, the rest from the steps and the chest
        Assert.Contains("Leave the citadel by the south gate", hud);
    }

    [Fact]
    public void AnUnopenedChapterChestArrivesAgainAfterARestart()
    {
        // The first start stops with chapter I's chest fallen but unopened; the next replays the chapter's last step.
        string data = Play.Fresh();
        Assert.Contains("A chest falls from the sky - walk up to it", Play.Run("journey.txt", 1480, "1480", data).At(1480));
        var again = Play.Run("journey-again.txt", 900, "740,900", data);
        Assert.Contains("Your skills have cooldowns. With a full energy bar, hold Shift for a stronger EX version.", again.At(740));
        Assert.Contains("A chest falls from the sky - walk up to it", again.At(900));
    }

    [Fact]
    public void RenownOfTheRegionShowsItsGoals()
    {
        var hud = Play.Run("renown.txt", 1125, "1125").At(1125);
        Assert.Contains("RENOWN  0/5", hud);
        Assert.Contains("[ ] Slay 50 monsters", hud);
        Assert.Contains("[ ] Fell the Colossus", hud);
    }

    [Fact]
    public void PetBookShowsHowEachPetIsTamed()
    {
        var hud = Play.Run("pets.txt", 1040, "1040").At(1040);
        Assert.Contains("0 / 21 tamed", hud);
        Assert.Contains("Defeat a wild one to tame it", hud);
        Assert.Contains("Next taming chance: 10%", hud);
    }

    [Fact]
    public void ActivitiesPanelListsTodaysTasks()
    {
        var lines = Play.Run("activities.txt", 1060, "1000,1060");
        var open = lines.At(1000);
        Assert.Contains("ACTIVITIES", open);
        Assert.Contains("Defeat 40 monsters", open);
        Assert.Contains("0 / 40", open);
        Assert.Contains("Sign in to keep your rewards across devices.", open);
        Assert.DoesNotContain("ACTIVITIES", lines.At(1060));
    }

    [Fact]
    public void PipRestsAndReturnsWithP()
    {
        var lines = Play.Run("pip.txt", 1060, "945,955,1055");
        Assert.Contains("Pip  ·  Kit", lines.At(945));
        Assert.Contains("Evolves into Fox at Lv 10", lines.At(945));
        Assert.DoesNotContain("Pip  ·  Kit", lines.At(955));
        Assert.Contains("Pip  ·  Kit", lines.At(1055));
    }
}

/// The level gates that the progression jobs rest on.
[Collection("Game statics")]
public class LevelGateTests
{
    [Theory]
    [InlineData(1, 0)]
    [InlineData(4, 0)]
    [InlineData(5, 1)]
    [InlineData(20, 4)]
    [InlineData(40, 6)]
    public void TalentTiersOpenAtTheirLevels(int level, int tiers)
    {
        Assert.Equal(tiers, Talents.UnlockedTiers(level));
    }

    [Theory]
    [InlineData(1, 0)]
    [InlineData(9, 0)]
    [InlineData(10, 1)]
    [InlineData(24, 1)]
    [InlineData(25, 2)]
    [InlineData(99, 3)]
    public void PipEvolvesAtItsStageLevels(int level, int stage)
    {
        Assert.Equal(stage, Companion.StageFor(level));
    }
}

/// Relics (V): no relic is reached offline from the start (they come only from rare chance drops), so
/// the rules behind V run in-process on a hero who wears two, through the calls that the key
/// (Relics.TryUse) and the relic panel's SELECT SKILL (Relics.TrySelect) make.
[Collection("Game statics")]
public class RelicRuleTests
{
    static Player Hero()
    {
        var p = Player.Create(World.Spawn + new UnityEngine.Vector3(-30, 0, 30), PlayerClass.Ranger);
        p.inv.onChanged = null;   // no rebuilt look: a Mythic helm or boots needs authored art that does not ship
        return p;
    }

    [Fact]
    public void VUsesThePickedRelicWhileItIsWornElseTheFirstWornOne()
    {
        var p = Hero();
        var crown = Loot.Mythic(Power.RelicUndyingCrown, 10);
        var boots = Loot.Mythic(Power.RelicRiftwalkers, 10);
        Assert.Equal(Power.None, Relics.Active(p));
        Assert.False(Relics.TrySelect(p, boots));              // only a worn relic can be picked
        Assert.True(p.inv.Equip(boots) && p.inv.Equip(crown));
        Assert.Equal(Power.RelicUndyingCrown, Relics.Active(p)); // the helm comes before the boots
        Assert.True(Relics.TrySelect(p, boots));
        Assert.Equal(Power.RelicRiftwalkers, Relics.Active(p));
        p.inv.Unequip(Slot.Boots);
        Assert.Equal(Power.RelicUndyingCrown, Relics.Active(p));
        UnityEngine.Object.Destroy(p.gameObject);
    }

    [Fact]
    public void ARelicFiresOnceThenWaitsOutItsSharedCooldown()
    {
        var p = Hero();
        Assert.True(p.inv.Equip(Loot.Mythic(Power.RelicUndyingCrown, 10)));
        p.invuln = 0f; p.hp = p.maxHp * 0.2f;
        Relics.TryUse(p);                                        // Undying: 4 s warded, half the life back
        Assert.True(p.invuln >= 4f);
        Assert.Equal(p.maxHp * 0.7f, p.hp, 2);
        Assert.Equal(45f * (1f - p.Cdr * 0.5f), p.relicCd, 3);
        p.invuln = 0f; p.hp = p.maxHp * 0.2f;
        Relics.TryUse(p);                                        // still cooling down: nothing fires
        Assert.Equal(0f, p.invuln);
        Assert.Equal(p.maxHp * 0.2f, p.hp, 2);
        UnityEngine.Object.Destroy(p.gameObject);
    }
}

/// Boons: they are offered only when a Shadow Rift wave is cleared (Rift.Update), which no input from
/// the start reaches reliably, so the draft runs in-process through the calls that the rift
/// (Boons.Offer) and a click on a card (Boons.Pick) make.
[Collection("Game statics")]
public class BoonRuleTests : IDisposable
{
    public BoonRuleTests() { Boons.Clear(null); }
    public void Dispose() { Boons.Clear(null); }

    [Fact]
    public void AnOfferHoldsThreeNewBlessingsAndAPickedCardIsOwned()
    {
        Boons.Offer();
        Assert.True(Boons.Choosing);
        Assert.Equal(3, Boons.offer.Distinct().Count());
        // No duo before both of its patrons are owned.
        Assert.All(Boons.offer, id => Assert.Equal(Boons.Get(id).patron, Boons.Get(id).patron2));
        var picked = Boons.offer[1];
        Boons.Pick(1);
        Assert.False(Boons.Choosing);
        Assert.Empty(Boons.offer);
        Assert.Equal(1, Boons.Level(picked));
        Boons.Pick(0);                                           // no offer open: nothing is taken
        Assert.Equal(1, Boons.Count);
    }

    [Fact]
    public void MaxedBlessingsLeaveTheDraftAndTheRestAreStillOffered()
    {
        // Three blessings taken to their top level, each picked whenever a draft holds it.
        foreach (var id in new[] { BoonId.KindlingStrikes, BoonId.PhoenixDash, BoonId.Frostbite })
            for (int i = 0; i < 1000 && Boons.Level(id) < 3; i++)
            {
                Boons.Offer();
                int at = Boons.offer.IndexOf(id);
                if (at >= 0) Boons.Pick(at);
            }
        Assert.Equal(3, Boons.Count);
        for (int i = 0; i < 20; i++)
        {
            Boons.Offer();
            Assert.Equal(3, Boons.offer.Distinct().Count());
            Assert.All(Boons.offer, id => Assert.Equal(0, Boons.Level(id)));
        }
    }
}
