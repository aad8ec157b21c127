using Jalsafen;
using UnityEngine;
using Xunit;

/// Playing and combat from the game's start: moving, attacking and skills as the tutorial and the
/// trial count them, enemies fighting back, death and the respawn at the waystone.
public class CombatTests
{
    [Theory]
    [InlineData("combat-skills.txt")]
    [InlineData("combat-skills-warrior.txt")]
    [InlineData("combat-skills-duelist.txt")]
    public void TutorialFollowsMoveAttackDashAndSkill(string input)
    {
        var lines = Play.Run(input, 1600, "930,1160,1280,1320,1400");
        Assert.Contains("Your hero always faces the mouse - move and aim at the same time.", lines.At(930));
        Assert.Contains("Aim with the mouse and attack. Every hit fills your energy.", lines.At(1160));
        Assert.Contains("Dash out of danger. Dodge right as a hit lands for a Perfect Dodge.", lines.At(1280));
        Assert.Contains("Your skills have cooldowns. With a full energy bar, hold Shift for a stronger EX version.", lines.At(1320));
        // The skill step done, the first chapter ends with its chest; the other skills follow (the run
        // fails on any exception they throw).
        Assert.Contains("Walk up to the chest. It holds a Magic item picked for your class, and gold.", lines.At(1400));
    }

    [Fact]
    public void EachAwakenedSkillCountsInItsTrial()
    {
        var lines = Play.Run("trial-awakened.txt", 1000, "229,1000");
        Assert.Contains("TEST MODE", lines.At(229));
        Assert.Contains("SIGN IN TO BUY", lines.At(229));
        Assert.Contains("TRIAL  8/8", lines.At(1000));
    }

    [Fact]
    public void SlimesFightBackTheHeroDiesAndRisesAtTheWaystone()
    {
        var lines = Play.Run("combat-death.txt", 2000, "1000,1700,2000");
        Assert.Contains("Lumen Meadow", lines.At(1000));
        var dead = lines.At(1700);
        Assert.Contains("You were slain by Slime.", dead);
        Assert.Contains("Respawning at the waystone in 5s...", dead);
        // One of the three flask charges was drunk with G.
        Assert.Contains("You fell with 2 flask charges left - press G to heal when life runs low.", dead);
        var risen = lines.At(2000);
        Assert.Contains("Jalsafen Citadel", risen);
        Assert.Contains("SAFE ZONE", risen);
        Assert.DoesNotContain("Respawning at the waystone in 5s...", risen);
    }
}

/// The rules of a landed hit (Unit.Damage): armour, the least damage, death and what a dead or
/// invulnerable unit takes.
[Collection("Game statics")]
public class DamageRuleTests
{
    static Unit Target(float hp, float armor = 0f)
    {
        // Far from the world and from each other test's units (Unit.All is shared).
        var u = new GameObject("target") { transform = { position = new Vector3(-5000, 0, -5000) } }.AddComponent<Unit>();
        u.maxHp = u.hp = hp; u.armor = armor; u.team = Team.Enemy;
        return u;
    }

    static float Taken(Unit u, Hit h) { float before = u.hp; u.Damage(h); return before - u.hp; }

    [Fact]
    public void ArmourHasDiminishingReturnsAndDamageOverTimeSkipsIt()
    {
        Assert.Equal(50f, Taken(Target(1000, 120), new Hit { amount = 100, sfx = "" }));
        Assert.Equal(25f, Taken(Target(1000, 360), new Hit { amount = 100, sfx = "" }));
        Assert.Equal(100f, Taken(Target(1000, 120), new Hit { amount = 100, isDot = true, sfx = "" }));
        var frail = Target(1000); frail.damageTakenMul = 1.5f;
        Assert.Equal(150f, Taken(frail, new Hit { amount = 100, sfx = "" }));
    }

    [Fact]
    public void EveryLandedHitDealsAtLeastOne()
    {
        Assert.Equal(1f, Taken(Target(100, 360), new Hit { amount = 0.2f, sfx = "" }));
        Assert.Equal(1f, Taken(Target(100), new Hit { amount = 0f, sfx = "" }));
    }

    [Fact]
    public void ALethalHitKillsAndADeadOrInvulnerableUnitTakesNothing()
    {
        var u = Target(30);
        Assert.True(u.Damage(new Hit { amount = 100, sfx = "" }));
        Assert.True(u.dead);
        Assert.Equal(0f, u.hp);
        Assert.False(u.Damage(new Hit { amount = 10, sfx = "" }));

        var warded = Target(30); warded.invuln = 1f;
        Assert.False(warded.Damage(new Hit { amount = 100, sfx = "" }));
        Assert.Equal(30f, warded.hp);
    }

    [Fact]
    public void StrikesReachHostilesByTheirEdgeAndSkipAlliesAndTheDead()
    {
        // Far from anything else in Unit.All, so only these units are in reach.
        var c = new Vector3(5000, 0, 0);
        Unit At(float x, float z, Team team = Team.Enemy)
        {
            var u = Target(10); u.team = team; u.radius = 0.5f;
            u.transform.position = c + new Vector3(x, 0, z);
            return u;
        }
        var edge = At(2.4f, 0); At(2.6f, 0); At(1f, 0, Team.Player);
        var fallen = At(0, 1f); fallen.dead = true;
        var hit = new List<Unit>();
        Assert.Equal(1, Combat.Circle(c, 2f, Team.Player, hit.Add));
        Assert.Same(edge, hit[0]);
        // A 90-degree cone facing +x takes the unit ahead, not the one beside.
        var beside = At(0, -2f);
        hit.Clear();
        Assert.Equal(1, Combat.Cone(c, Vector3.right, 2f, 90f, Team.Player, hit.Add));
        Assert.Same(edge, hit[0]);
        Assert.Same(beside, Combat.Nearest(c + new Vector3(0, 0, -1.5f), Team.Player, 1f));
    }

    [Fact]
    public void AHeroWhoFallsRisesAtTheSpawnAfterFiveSeconds()
    {
        var p = Player.Create(World.Spawn + new Vector3(30, 0, -30), PlayerClass.Warrior);
        p.invuln = 0f;
        Assert.True(p.Damage(new Hit { amount = p.maxHp * 10, sfx = "" }));
        Assert.True(p.dead);
        Assert.Equal(5f, p.RespawnIn);
        p.Respawn();
        Assert.False(p.dead);
        Assert.Equal(p.maxHp, p.hp);
        Assert.Equal(World.Spawn, p.transform.position);
        Assert.True(p.invuln > 0f);
        UnityEngine.Object.Destroy(p.gameObject);
    }

    [Fact]
    public void ATrainingDummyNeverStaysDead()
    {
        var d = new GameObject("dummy") { transform = { position = new Vector3(-5000, 0, 5000) } }.AddComponent<TrainingDummy>();
        d.maxHp = d.hp = 10;
        Assert.True(d.Damage(new Hit { amount = 100, sfx = "" }));
        Assert.False(d.dead);
    }
}
