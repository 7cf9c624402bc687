/*
 * These tests check loading of the mod: the construction log line, no warnings, Harmony patches
 * applied once per process, a missing game service disabling only the part that needs it,
 * config.json overriding settings, and per-language inspector text. Each test notes the Log.Lines
 * count before loading, so only lines written by that load are examined.
 */
using HarmonyLib;
using Mafi;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ports.Io;
using UndergroundPipes;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingWiresEveryPartAndAppliesThePatches()
    {
        int start = Log.Lines.Count;
        World world = Host.Loaded();
        Assert.Contains("INFO [UndergroundPipes] constructed", Log.Lines.Skip(start));
        Assert.DoesNotContain(Log.Lines.Skip(start), line => line.StartsWith("WARNING"));
        // Patches are applied once per process, by whichever load came first.
        Assert.Single(Log.Lines, "INFO [UndergroundPipes] Harmony patches applied");
        // Harmony lists the ids that patched a method as its owners; the mod's id must own a patch
        // on the inspector's openFor.
        Assert.Contains("UndergroundPipes", Harmony.GetPatchInfo(AccessTools.Method(typeof(TransportInspector), "openFor")).Owners);
        world.RunFrames(10);
        // The loaded world holds three buried transports, and after a few frames each has one
        // ghost.
        Assert.Equal(3, world.Ghosts().Count);
    }

    [Fact]
    public void AMissingServiceStopsOnlyItsOwnPart()
    {
        int start = Log.Lines.Count;
        // Without the port renderer there is exactly one warning, naming the port overlay, and the
        // hover card still appears.
        World world = Host.Loaded(without: typeof(IoPortsRenderer));
        Assert.Contains("port overlay is not available", Assert.Single(Log.Lines.Skip(start), line => line.StartsWith("WARNING")));
        world.Cursor.Tile = new Tile2i(7, 5);
        world.RunFrames(10);
        Assert.Contains("card at cursor", world.Ui.Render());

        // Without the hover read-out, a clicked pipe still gets its inspector.
        start = Log.Lines.Count;
        world = Host.Loaded(without: typeof(TerrainCursor));
        Assert.Contains("hover read-out is not available", Assert.Single(Log.Lines.Skip(start), line => line.StartsWith("WARNING")));
        world.Inspector.OnEntityClicked(world.Pipe);
        Assert.Contains("13 tiles", world.Ui.Render());
    }

    [Fact]
    public void ConfigJsonSetsTheSettingsAndWithoutItTheDefaultsHold()
    {
        World world = Host.Loaded();
        world.RunFrames(10);
        // MaxDepth 2 caps PipeT2 at -2 where the default reaches -3; ColorShallow sets the red
        // channel used at depth 1.
        world.LoadMod(Host.ModFolder(("config.json", "{ \"MaxDepth\": 2, \"ColorShallow\": [1, 0, 0] }")));
        Assert.Equal(new[] { -1, -2, -2 }, Host.PressDown(world, World.PipeT2, 3));
        // A re-init drops the materials made with the old colours.
        world.Preview.Show(new TransportPreviewSpec { MiniZipAtEnd = new MiniZipperAtResult(true, World.T(9, 8, -2), new Proto("MiniZipper")) });
        // The depth-1 zipper ghost takes the configured red with the overlay's 0.55 alpha.
        Assert.Equal(new Color(1f, 0f, 0f, 0.55f), world.Ghosts().Single(g => g.Name.EndsWith("zipper preview")).Color);
        // A value absent from config.json keeps its default.
        Assert.Equal(32, UndergroundPipeSettings.IconSize);
        // Changed here so the reload below can show that loading restores the default.
        UndergroundPipeSettings.ShowReadout = false;

        int start = Log.Lines.Count;
        // A mod folder without config.json logs a warning and restores every default, including
        // MaxDepth and ShowReadout.
        world = Host.Loaded(Host.ModFolder());
        Assert.Contains(Log.Lines.Skip(start), line => line.StartsWith("WARNING [UndergroundPipes] config.json not available, using defaults"));
        Assert.Equal(new[] { -1, -2, -3 }, Host.PressDown(world, World.PipeT2, 3));
        Assert.True(UndergroundPipeSettings.ShowReadout);
    }

    [Fact]
    public void TheInspectorsWordsComeInTheGamesLanguage()
    {
        // The language is process-wide, so finally puts "en" back for the other tests.
        LocalizationManager.CurrentLanguage = "fr";
        try
        {
            World world = Host.Loaded(Host.ModFolder(("lang/fr.json", "{ \"tiles\": \"cases\" }")));
            world.Inspector.OnEntityClicked(world.Pipe);
            world.RunFrames(1);
            // "tiles" comes from fr.json as "cases".
            Assert.Contains("\n13 cases   ·   ", world.Ui.Render());
            // A word missing from the translation stays English.
            Assert.Contains("\nin 400/1000 (40%)", world.Ui.Render());
        }
        finally
        {
            LocalizationManager.CurrentLanguage = "en";
        }
    }
}
