using Jalsafen;
using UnityEngine;
using Xunit;

/// Travel: the Waykeeper's board at the Waystone (each region gated by level) and the big map (M).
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
