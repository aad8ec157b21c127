using Jalsafen;
using UnityEngine;
using Xunit;

/// Travel: the Waykeeper's board at the Waystone (each region gated by level), the big map (M), the one
/// trip a guest makes offline (the Soulreaper trial's) and the Depths under Lumen Vale.
public class TravelTests
{
    [Fact]
    public void WaystoneBoardOffersOnlyTheRegionsTheLevelAllows()
    {
        var hud = Play.Run("waystone.txt", 1160, "1160").At(1160);
        Assert.Contains("ILSA THE WAYKEEPER", hud);
        Assert.Contains("YOUR LEVEL  1", hud);
        Assert.Contains("YOU ARE HERE", hud);   // Lumen Vale, the hero's region
        Assert.Contains("Frostfang Peaks", hud);
        Assert.Contains("LV 9", hud);           // locked until level 9
        Assert.Contains("LV 15", hud);          // Emberfall Caldera
    }

    [Fact]
    public void BigMapShowsTheZonesOfTheRegion()
    {
        var lines = Play.Run("map.txt", 1020, "960,1020");
        var open = lines.At(960);
        Assert.Contains("M: close", open);
        Assert.Contains("Lumen Meadow", open);
        Assert.Contains("Lumen Vale Depths", open);
        Assert.Contains("Depths entrance", open);
        Assert.DoesNotContain("M: close", lines.At(1020));
    }

    [Fact]
    public void TrialHeroTravelsToHollowcrownNecropolisAndBack()
    {
        var lines = Play.Run("travel-trial.txt", 700, "330,700");
        var there = lines.At(330);
        Assert.Contains("You arrived at Candle Gate, Hollowcrown Necropolis.", there);
        Assert.Contains("The King's Road", there);
        Assert.Contains("Lv 78-87", there);
        Assert.Contains("DEADLY ZONE", there);
        var back = lines.At(700);
        Assert.Contains("You arrived at Jalsafen Citadel, Lumen Vale.", back);
        Assert.Contains("Jalsafen Citadel", back);
        Assert.Contains("Lv 1-8", back);
    }

    [Fact]
    public void HeroWalksToTheDepthsGateDescendsAndReturns()
    {
        var lines = Play.Run("depths.txt", 2500, "2300,2430,2500");
        var gate = lines.At(2300);
        Assert.Contains("Howling Woods", gate);
        Assert.Contains("Lv 10-12  ·  halls, elites and a Warden", gate);
        Assert.Contains("DESCEND INTO THE DEPTHS", gate);
        var below = lines.At(2430);
        Assert.Contains("Lumen Vale Depths", below);
        Assert.Contains("DEADLY ZONE", below);
        Assert.Contains("RETURN TO THE SURFACE", below);
        var up = lines.At(2500);
        Assert.Contains("Howling Woods", up);
        Assert.DoesNotContain("Lumen Vale Depths", up);
    }

    [Fact]
    public void LodestarAndElysiumStayLockedForALevelOneHero()
    {
        var hud = Play.Run("lodestar-elysium.txt", 1120, "1120").At(1120);
        Assert.Contains("Jalsafen Citadel", hud);
        Assert.Contains("Lodestar Reaches", hud);
        Assert.Contains("LV 208", hud);
        Assert.Contains("The Elysian Fields", hud);
        Assert.Contains("LV 223", hud);
    }
}

/// The Depths that WorldGen digs under a map (here Lumen Vale) and the gate on its surface.
[Collection("Game statics")]
public class DepthsRuleTests
{
    [Fact]
    public void DepthsSitOneLevelPastTheMapAndTheirGateStandsInALevelledZone()
    {
        WorldGen.Generate(MapId.LumenVale);
        var levelled = World.Zones.Where(z => z.minLvl != z.maxLvl && z.name != WorldGen.DepthsName).ToList();
        Assert.Equal(levelled.Max(z => z.maxLvl) + 1, WorldGen.DepthsLevel);
        var gate = WorldGen.DungeonGate;
        Assert.False(WorldGen.InDungeon(gate));
        Assert.False(World.InSafeZone(gate));
        Assert.Contains(levelled, z => (gate - z.center).magnitude <= z.radius * 0.5f);
        Assert.True(WorldGen.InDungeon(WorldGen.DungeonStart));
    }
}

/// Nav, the walkable grid baked over a map that WorldGen built (here Lumen Vale, the first map).
[Collection("Game statics")]
public class NavRuleTests
{
    static void BuildLumenVale()
    {
        WorldGen.Generate(MapId.LumenVale);
        Nav.Bake();
    }

    [Fact]
    public void GridIsOpenOnThePlazaAndClosedAtTheWaystoneAndTheMapEdge()
    {
        BuildLumenVale();
        Assert.True(Nav.Open(World.Spawn, NavSize.M));
        // The Waystone's dais is a 0.6 m collider: no body stands on its centre.
        Assert.False(Nav.Open(World.Waystone, NavSize.S));
        // The map's edge counts as closed ground.
        Assert.False(Nav.Open(new Vector3(World.Half - 0.1f, 0f, 0f), NavSize.S));
        // A big body needs more clearance than a small one beside the dais.
        var beside = World.Waystone + new Vector3(1.5f, 0f, 0f);
        Assert.True(Nav.Open(beside, NavSize.S));
        Assert.False(Nav.Open(beside, NavSize.L));
    }

    [Fact]
    public void LineOfWalkStopsAtTheWaystone()
    {
        BuildLumenVale();
        var across = World.Waystone + new Vector3(0f, 0f, -4f);
        Assert.True(Nav.LineOpen(World.Spawn, World.Spawn + new Vector3(0f, 0f, 5f), NavSize.S));
        Assert.False(Nav.LineOpen(World.Spawn, across, NavSize.M));
    }

    [Fact]
    public void TeleportIsClampedShortOfTheWaystoneOntoOpenGround()
    {
        BuildLumenVale();
        var across = World.Waystone + new Vector3(0f, 0f, -4f);
        var landed = Nav.ClampTeleport(World.Spawn, across, NavSize.M);
        Assert.True(Nav.Open(landed, NavSize.M));
        Assert.True(landed.z > World.Waystone.z);   // stopped on the spawn's side of the dais
        // An open path is not shortened.
        var near = World.Spawn + new Vector3(0f, 0f, 3f);
        Assert.Equal(near, Nav.ClampTeleport(World.Spawn, near, NavSize.S));
    }
}
