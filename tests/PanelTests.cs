/*
 * These tests cover the hover card for the buried pipe under the cursor, the inspector latched by
 * clicking a pipe, and the HUD toggles for the session settings. The settings are static fields on
 * UndergroundPipeSettings, so a test that changes one either restores it or relies on reloading
 * the mod to reset them.
 */
using Mafi;
using Mafi.Unity.UiToolkit.Component;
using UndergroundPipes;
using UnityEngine;
using Xunit;
using static World;

public class PanelTests
{
    private static bool cardShownAt(World world, int x, int y)
    {
        world.Cursor.Tile = new Tile2i(x, y);
        // Two frames, as a tool that ran the frame before still holds the cursor.
        world.RunFrames(2);
        return world.Ui.Render().Contains("card at cursor");
    }

    [Fact]
    public void TheHoverCardShowsWhatTheBuriedPipeUnderTheCursorHolds()
    {
        World world = Host.Loaded();
        Assert.True(cardShownAt(world, 7, 5));
        // The card reads source building, product, quantity, fill percentage and destination
        // building.
        Assert.Contains("card at cursor: [Tank]  [Water]  x30   23%  [Boiler]", world.Ui.Render());
        // Over the empty pipe, and over bare ground.
        Assert.False(cardShownAt(world, 6, 9));
        Assert.True(cardShownAt(world, 7, 5));
        Assert.False(cardShownAt(world, 15, 10));
    }

    [Fact]
    public void ClickingABuriedPipeLatchesTheInspector()
    {
        World world = Host.Loaded();
        world.Inspector.OnEntityClicked(world.Pipe);
        world.RunFrames(5);
        // After five frames the rate still reads 0/s; after seven more it reads 30/s.
        Assert.Contains("([Tank])  [Water]  ([Boiler])\nWater   x30 (23%)\n13 tiles   ·   0/s\nin 400/1000 (40%)", world.Ui.Render());
        // The rate is sampled over a second; the machine end has no storage text.
        world.RunFrames(7);
        Assert.Contains("13 tiles   ·   30/s\nin 400/1000 (40%)", world.Ui.Render());
        Assert.DoesNotContain("out ", world.Ui.Render());
        // Clicking the destination icon moves the camera to (12.5, 5.5).
        world.Ui.Descendants<ButtonIcon>().First(button => button.Render() == "([Boiler])").Click();
        Assert.Equal(new Tile2f(12.5f, 5.5f), world.Camera.Position);

        string shown = world.Ui.Render();
        // A surface conveyor clicked while a pipe is latched leaves the inspector text unchanged.
        world.Inspector.OnEntityClicked(world.Add(Conveyor, T(1, 1, 0), T(3, 1, 0)));
        world.RunFrames(1);
        Assert.Equal(shown, world.Ui.Render());
        // An empty pipe clicked after a full one clears the product icon.
        world.Inspector.OnEntityClicked(world.OpenPipe);
        Assert.Contains("()  ()\n(empty)   x0 (0%)", world.Ui.Render());
        world.Inspector.OnEntityClicked(world.Pipe);

        // Switching the inspector off hides it on the next frame, and switching it back on needs a
        // fresh click.
        UndergroundPipeSettings.ShowInspector = false;
        world.RunFrames(1);
        Assert.DoesNotContain("13 tiles", world.Ui.Render());
        UndergroundPipeSettings.ShowInspector = true;
        world.Inspector.OnEntityClicked(world.Pipe);
        Assert.Contains("13 tiles", world.Ui.Render());
        // Destroying the latched pipe clears the inspector.
        world.Entities.Destroy(world.Pipe);
        world.RunFrames(1);
        Assert.DoesNotContain("13 tiles", world.Ui.Render());
    }

    [Fact]
    public void TheHudTogglesTheSessionSettings()
    {
        // The HUD's text with every setting at its default.
        const string defaults = "X-ray: on\n([Show128])  Hover read-out: on\n([Show128])  Inspector: on\n([Show128])  Building icons: on\n([Show128])  Colour by product: off";
        World world = Host.Loaded();
        world.RunFrames(10);
        Assert.Contains(defaults, world.Ui.Render());

        world.ClickToggle("Colour by product");
        world.RunFrames(10);
        // With colour by product on, the water pipe's ghost turns blue at alpha 0.55.
        Assert.Contains(("Underground pipe " + world.Pipe.Id, new Color(40 / 255f, 110 / 255f, 1f, 0.55f)), world.Ghosts());
        world.ClickToggle("Building icons");
        Assert.True(cardShownAt(world, 7, 5));
        // With building icons off, the card drops the tank and boiler icons.
        Assert.Contains("card at cursor: [Water]  x30   23%", world.Ui.Render());
        world.ClickToggle("X-ray");
        // X-ray off also hides the hover card.
        Assert.False(cardShownAt(world, 7, 5));
        world.ClickToggle("X-ray");
        world.RunFrames(10);
        // Turning X-ray back on restores the three world ghosts.
        Assert.Equal(3, world.Ghosts().Count);

        // Reloading the mod resets the session settings to their defaults.
        world.LoadMod();
        world.RunFrames(1);
        Assert.Contains(defaults, world.Ui.Render());
        Assert.DoesNotContain("Colour by product: on", world.Ui.Render());
    }
}
