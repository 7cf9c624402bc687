/*
 * These tests cover the rules for burying transports: whether a planned route may pass under a
 * road, how a route is cut into buried runs measured against terrain height, and how the build
 * tool picks and lowers a buryable transport. Each test starts from a fresh world, from
 * Host.Loaded or new World. It then drives the game's transport check, the mod's rule helpers or
 * the build tool, and compares the results.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Ui.Controllers;
using UndergroundPipes;
using Xunit;
using static World;

public class BurialTests
{
    // Across the road, two tiles down.
    private static readonly Tile3i[] UnderRoad = { T(4, 7, 0), T(5, 7, 0), T(5, 7, -2), T(9, 7, -2), T(9, 7, 0), T(10, 7, 0) };

    /// <summary>
    /// Reduces the game's build check to one string: "permitted" only when the check passes, names
    /// no blocking entity and leaves the error empty, otherwise the error text.
    /// </summary>
    private static string plan(World world, TransportTrajectory route)
    {
        bool ok = world.Transports.CanBuildTransport(route, null, out LocStrFormatted error, out Option<IStaticEntity> blocker);
        return ok && blocker.IsNone && error.Value == "" ? "permitted" : error.Value;
    }

    [Fact]
    public void ABuryablePipeMayBePlannedUnderARoad()
    {
        World world = Host.Loaded();
        Assert.Equal("permitted", plan(world, Route(PipeT1, UnderRoad)));
        // The same endpoints at surface level go straight through the road tiles and are refused.
        Assert.Equal("Blocked by Road", plan(world, Route(PipeT1, T(4, 7, 0), T(10, 7, 0))));
        // This buried route doubles back from (9,7) to (8,7) and (8,6); the test only requires
        // that it is refused.
        Assert.NotEqual("permitted", plan(world, Route(PipeT1, T(5, 6, -1), T(9, 6, -1), T(9, 7, -1), T(8, 7, -1), T(8, 6, -1))));
        // The same tiles as the permitted pipe route are refused for a conveyor.
        Assert.Equal("Conveyor can't go under the terrain", plan(world, Route(Conveyor, UnderRoad)));
        // An occupant at the surface entry tile still blocks, so only the road is passed over.
        world.Entities.Add(new Machine(new Proto("Pump"), T(5, 7, 0)));
        Assert.Equal("Blocked by Pump", plan(world, Route(PipeT1, UnderRoad)));
    }

    [Fact]
    public void ARoadIsPassedOnlyBelowTheSurfaceAndAnIgnoredOccupantDoesNotBlock()
    {
        World world = Host.Loaded();
        // A pump beyond the road, where the pipe comes up.
        Machine pump = world.Entities.Add(new Machine(new Proto("Pump"), T(9, 7, 0)));
        Tile3i[] tiles = Route(PipeT1, UnderRoad).OccupiedTiles.AsSlice.ToArray();
        // The pipe's tiles include (9,7,0), where the pump stands, so the check fails and hands
        // the pump back as the blocker.
        Assert.False(RoadModCompat.CanAddIgnoringBuriedRoads(world.Occupancy, world.Terrain, tiles, null, out IStaticEntity blocker));
        Assert.Same(pump, blocker);
        // The predicate lets the caller skip an occupant by id; skipping the pump makes the same
        // tiles pass.
        Assert.True(RoadModCompat.CanAddIgnoringBuriedRoads(world.Occupancy, world.Terrain, tiles, id => id == pump.Id, out blocker));
    }

    [Fact]
    public void BuriedRunsAreSplitWhereTheRouteComesUpAndMeasuredFromTheTerrain()
    {
        World world = new World();
        // A hill under the stretch at the surface, and under the deep end.
        world.Terrain.SetHeight(new Tile2i(3, 0), new HeightTilesI(1));
        world.Terrain.SetHeight(new Tile2i(6, 0), new HeightTilesI(2));
        // Worked case: terrain is 0 except height 1 at x=3 and height 2 at x=6. So (2,0,0) and
        // (4,0,0) lie at the surface and split the route, while (3,0,0) is below the hill and
        // forms a run of its own.
        TransportTrajectory route = Route(PipeT1, T(0, 0, 0), T(0, 0, -1), T(2, 0, -1), T(2, 0, 0), T(4, 0, 0), T(4, 0, -2), T(6, 0, -2));
        Assert.Equal(new[] { "(0, 0, -1) (1, 0, -1) (2, 0, -1)", "(3, 0, 0)", "(4, 0, -1) (4, 0, -2) (5, 0, -2) (6, 0, -2)" },
            UndergroundPipeRules.CreateBuriedSubTrajectories(route, world.Terrain).Select(run => string.Join(" ", run.OccupiedTiles.AsSlice.ToArray())));
        // The deepest tile is (6,0,-2) under terrain height 2, giving 2 - (-2) = 4.
        Assert.Equal(4, UndergroundPipeRules.GetMaxBuriedDepth(route, world.Terrain));
        TransportTrajectory surface = Route(PipeT1, T(0, 1, 0), T(5, 1, 0));
        Assert.Equal(0, UndergroundPipeRules.GetMaxBuriedDepth(surface, world.Terrain));
        Assert.False(UndergroundPipeRules.HasBuriedSection(surface, world.Terrain));
    }

    [Fact]
    public void TheBuildToolPicksABuryableTransportAtTheTerrainLine()
    {
        World world = Host.Loaded();
        world.Cursor.Tile = new Tile2i(7, 5);
        world.BuildTool.Activate(PipeT2);
        world.BuildTool.InputUpdate();
        // A buryable pipe is picked at the terrain line, z 0, not on top of the road.
        Assert.Equal(0, world.BuildTool.PickedPosition.Z);
        // The game's own pick stands on the road.
        world.BuildTool.Activate(Conveyor);
        world.BuildTool.InputUpdate();
        Assert.Equal(1, world.BuildTool.PickedPosition.Z);
    }

    [Fact]
    public void TheDownKeyStepsABuryableTransportDownToItsDepthLimit()
    {
        World world = Host.Loaded();
        // PipeT2 goes down one level per press to -3; the fourth press stays at -3.
        Assert.Equal(new[] { -1, -2, -3, -3 }, Host.PressDown(world, PipeT2, 4));
        // Three successful steps play the down sound, and the refused fourth press plays the
        // invalid-operation sound once.
        Assert.Equal((3, 1), (world.BuildTool.DownSound.PlayCount, world.BuildTool.InvalidOpSound.PlayCount));
        // PipeT1 stops at -1, and a conveyor never leaves the surface.
        Assert.Equal(new[] { -1, -1 }, Host.PressDown(world, PipeT1, 2));
        Assert.Equal(new[] { 0 }, Host.PressDown(world, Conveyor, 1));
    }

    [Fact]
    public void AnotherModsBuryingLeavesTheDownKeyToTheGame()
    {
        World world = Host.Loaded();
        Harmony other = new Harmony("OtherMod.Burying");
        // Another Harmony owner prefixes the game's down-key handler; with it present, the mod
        // leaves the key to the game and the pipe stays at 0.
        other.Patch(AccessTools.Method(typeof(TransportBuildController), "transportDown"), prefix: new HarmonyMethod(typeof(BurialTests), nameof(runOriginal)));
        try
        {
            Assert.Equal(new[] { 0 }, Host.PressDown(world, PipeT2, 1));
        }
        finally
        {
            // Unpatching by this id removes only the other owner's patch, so later tests still see
            // the mod's own patches.
            other.UnpatchAll("OtherMod.Burying");
        }
    }

    /// <summary>
    /// A Harmony prefix that returns true lets the patched method run as well.
    /// </summary>
    private static bool runOriginal() => true;
}
