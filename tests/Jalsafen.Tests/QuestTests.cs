using Jalsafen;
using Xunit;

/// Contracts as a guest Ranger plays them: slimes slain in Lumen Meadow count for the starting
/// contract, which pays out on the twelfth and makes way for a bounty.
public class QuestTests
{
    [Fact]
    public void SlainSlimesPayTheMeadowContractAndABountyTakesItsPlace()
    {
        var lines = Play.Run("quests.txt", 7500, "every:30");
        Assert.Contains(lines, l => l.Text == "Contract complete: Clear the Meadow: slay Slimes (+253 XP, +40 gold)");
        // 3 s later a bounty on one of Lumen Vale's bounty foes shows on the folded contract list.
        var hud = lines.At(7500);
        int i = hud.FindIndex(t => t.StartsWith("Bounty: slay "));
        Assert.True(i >= 0, "no bounty on the contract list");
        Assert.Contains(hud[i], new[] { "Bounty: slay Grey Wolfs", "Bounty: slay Goblin Archers", "Bounty: slay Orc Brutes" });
        Assert.Equal(hud[i] == "Bounty: slay Orc Brutes" ? "0 / 5" : "0 / 10", hud[i + 1]);
        Assert.Matches(@"^\d+ XP, \d+ gold$", hud[i + 2]);
    }
}

/// The rules of contract progress and rewards, through the game's own Game.AcceptContractPolicy: a
/// versioned contract that waits for the server is confirmed only by the policy recomputed from its
/// own values, and then shows the reward it will pay.
[Collection("Game statics")]
public class QuestRuleTests
{
    const int BaseXp = 600, Gold = 100, Level = 1;

    static Game.Quest Waiting(Game.QuestKind kind = Game.QuestKind.KillKind) => new Game.Quest
    {
        title = "Bounty: slay Wolfs", activityId = Guid.NewGuid().ToString("N"), kind = kind, enemy = EnemyKind.Wolf,
        goal = 10, xp = 1, gold = Gold, reward = Rarity.Rare, balanceVersion = 3, sourceMap = MapId.LumenVale,
        balanceBaseXp = BaseXp, createdLevel = Level, rewardText = "Waiting for server confirmation...",
    };

    static bool Accept(Game.Quest q, int version = 3, string map = "LumenVale", int? xp = null, int items = 0)
        => Game.AcceptContractPolicy(q.activityId, version, map,
            EarlyJourneyBalance01.SourceLevel(MapId.LumenVale, 3), Level,
            EarlyJourneyBalance01.ContractRewardLevel(Level, MapId.LumenVale, 3),
            xp ?? EarlyJourneyBalance01.ContractXp(BaseXp, Level, MapId.LumenVale, 3), items);

    [Fact]
    public void AMatchingPolicyConfirmsAWaitingKillContractWithoutAnItem()
    {
        var q = Waiting();
        Game.Quests.Clear(); Game.Quests.Add(q);
        Assert.True(Accept(q));
        int xp = EarlyJourneyBalance01.ContractXp(BaseXp, Level, MapId.LumenVale, 3);
        Assert.True(q.balanceConfirmed);
        Assert.Equal((xp, 0), (q.xp, q.rewardItems));
        Assert.Equal(xp + " XP, " + Gold + " gold", q.rewardText);
        Assert.False(Accept(q));   // already confirmed
        Game.Quests.Clear();
    }

    [Fact]
    public void AnEliteContractKeepsItsItem()
    {
        var q = Waiting(Game.QuestKind.Elite);
        Game.Quests.Clear(); Game.Quests.Add(q);
        Assert.False(Accept(q, items: 0));
        Assert.True(Accept(q, items: 1));
        Assert.EndsWith(", rare item", q.rewardText);
        Game.Quests.Clear();
    }

    [Fact]
    public void APolicyThatDisagreesIsRefusedAndChangesNothing()
    {
        var q = Waiting();
        Game.Quests.Clear(); Game.Quests.Add(q);
        int xp = EarlyJourneyBalance01.ContractXp(BaseXp, Level, MapId.LumenVale, 3);
        Assert.False(Accept(q, xp: xp + 1));              // inflated payout
        Assert.False(Accept(q, map: "Frostfang"));        // version 3 is Lumen Vale's
        Assert.False(Accept(q, map: "999"));              // no such map
        Assert.False(Game.AcceptContractPolicy("", 3, "LumenVale", 8, Level, 2, xp, 0));
        Assert.False(Game.AcceptContractPolicy(q.activityId, 3, "LumenVale", 8, 401, 2, xp, 0));
        Assert.False(q.balanceConfirmed);
        Assert.Equal("Waiting for server confirmation...", q.rewardText);
        Game.Quests.Clear();
    }
}
