/*
 * These tests cover the X-ray ghosts. A planned route, its error route and the mini zipper get
 * preview ghosts only for their buried parts. Buried transports in the world get ghosts coloured
 * by depth, highlighted on hover and removed when the transport is destroyed. The active tool
 * filters which ghosts show, and the X-ray switch removes them all.
 */
using Mafi;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;
using Mafi.Unity.Factory.Transports;
using UndergroundPipes;
using UnityEngine;
using Xunit;
using static World;

public class XrayTests
{
    [Fact]
    public void ThePreviewShowsTheBuriedRunsOfThePlannedRoute()
    {
        World world = Host.Loaded();
        world.Preview.Show(new TransportPreviewSpec
        {
            OkTraj = Route(PipeT2, T(4, 8, 0), T(4, 8, -1), T(6, 8, -1), T(6, 8, 0), T(8, 8, 0), T(8, 8, -2), T(9, 8, -2)).CreateOption(),
            ErrTraj = Route(PipeT2, T(4, 10, 0), T(4, 10, -1), T(6, 10, -1)).CreateOption(),
            MiniZipAtEnd = new MiniZipperAtResult(true, T(9, 8, -2), new Proto("MiniZipper")),
        });
        // The valid route has two buried runs, x 4 to 6 at -1 and x 8 to 9 at -2, split by its
        // surface stretch, so it yields two ghosts; the error route adds one and the zipper one.
        Assert.Equal(new[]
        {
            ("Underground pipe route preview", UndergroundPipeOverlay.ValidColor),
            ("Underground pipe route preview", UndergroundPipeOverlay.ValidColor),
            ("Underground pipe route error preview", UndergroundPipeOverlay.InvalidColor),
            ("Underground pipe zipper preview", UndergroundPipeOverlay.DepthColor(1)),
        }, world.Ghosts());
        world.Preview.Clear();
        Assert.Empty(world.Ghosts());
        // A route that never goes below the surface yields no ghosts.
        world.Preview.Show(new TransportPreviewSpec { OkTraj = Route(PipeT2, T(4, 8, 0), T(9, 8, 0)).CreateOption() });
        Assert.Empty(world.Ghosts());
    }

    [Fact]
    public void ARouteThatReachesTheDepthCapShowsTheWarningColour()
    {
        World world = Host.Loaded();
        world.Preview.Show(new TransportPreviewSpec { OkTraj = Route(PipeT2, T(4, 8, 0), T(4, 8, -3), T(6, 8, -3)).CreateOption() });
        // Reaching -3, PipeT2's lowest level, turns the whole route's single ghost the warning
        // colour instead of the valid colour.
        Assert.Equal(UndergroundPipeOverlay.AtCapColor, Assert.Single(world.Ghosts()).Color);
    }

    [Fact]
    public void BuriedTransportsInTheWorldShowAsGhosts()
    {
        World world = Host.Loaded();
        world.RunFrames(10);
        // The water pipe gets the depth 2 colour, and the open pipe and belt the depth 1 colour.
        Assert.Equal(new[]
        {
            ("Underground pipe " + world.Pipe.Id, UndergroundPipeOverlay.DepthColor(2)),
            ("Underground pipe " + world.OpenPipe.Id, UndergroundPipeOverlay.DepthColor(1)),
            ("Underground pipe " + world.Belt.Id, UndergroundPipeOverlay.DepthColor(1)),
        }, world.Ghosts());
        // The hovered pipe's ghost is rebuilt in the highlight colour.
        world.Cursor.Tile = new Tile2i(7, 5);
        world.RunFrames(10);
        Assert.Contains(("Underground pipe " + world.Pipe.Id, new Color(1f, 0.95f, 0.3f, 0.85f)), world.Ghosts());
        world.Entities.Destroy(world.Pipe);
        world.RunFrames(10);
        // The destroyed pipe's ghost goes, leaving the other two.
        Assert.Equal(2, world.Ghosts().Count);
    }

    [Fact]
    public void TheBuildToolShowsTransportsOfItsPortShapeAndTheDeleteToolAll()
    {
        World world = Host.Loaded();
        world.BuildTool.Activate(PipeT2);
        // Setting the active tool makes its input update run each frame.
        world.ActiveTool = world.BuildTool.InputUpdate;
        world.RunFrames(1);
        // The PipeT2 tool shows only the two pipes, not the belt, and one port at (8,9,-1).
        Assert.Equal(new[] { "Underground pipe " + world.Pipe.Id, "Underground pipe " + world.OpenPipe.Id }, world.Ghosts().Select(g => g.Name));
        Assert.Equal(T(8, 9, -1), Assert.Single(world.PortsRenderer.ShownPorts.Values).Position);
        world.BuildTool.Activate(Conveyor);
        world.RunFrames(1);
        // With the conveyor tool active, no ghosts are shown.
        Assert.Empty(world.Ghosts());
        world.ActiveTool = world.DeleteTool.InputUpdate;
        world.RunFrames(1);
        // The delete tool shows all three buried transports and no ports.
        Assert.Equal(3, world.Ghosts().Count);
        Assert.Empty(world.PortsRenderer.ShownPorts);
    }

    [Fact]
    public void SwitchingTheXrayOffRemovesTheWorldAndPreviewGhosts()
    {
        World world = Host.Loaded();
        world.RunFrames(10);
        world.Preview.Show(new TransportPreviewSpec { OkTraj = Route(PipeT2, T(4, 8, 0), T(4, 8, -1), T(6, 8, -1)).CreateOption() });
        // Three world ghosts plus one for the preview's single buried run.
        Assert.Equal(4, world.Ghosts().Count);
        world.ClickToggle("X-ray");
        Assert.Empty(world.Ghosts());
    }
}
