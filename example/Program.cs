// The example host: does the game's part for UndergroundPipes on the stand-in (stubs/). It builds a small world,
// loads the mod from its folder as the game does, runs frames and prints what the mod shows: its log lines, the
// text on screen and the x-ray ghosts. An argument sets the game's language: dotnet run --project example -- fr
using Mafi;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Camera;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.Factory;
using Mafi.Unity.Ports.Io;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using RoadMod;
using UnityEngine;

public sealed class World
{
    /// <summary>
    /// Both pipe tiers take PipeShape for their end ports, which matches the pipe ports added to
    /// the tank and the boiler; the tunnel belt and the conveyor take FlatShape.
    /// </summary>
    public static readonly IoPortShapeProto PipeShape = new IoPortShapeProto("PipePort");
    public static readonly IoPortShapeProto FlatShape = new IoPortShapeProto("FlatPort");
    /// <summary>
    /// CanBeBuried is the only thing CanBuildTransport looks at before refusing a tile below the
    /// terrain, and the conveyor is the one transport here without it.
    /// </summary>
    public static readonly TransportProto PipeT1 = new TransportProto("PipeT1", PipeShape, canBeBuried: true);
    public static readonly TransportProto PipeT2 = new TransportProto("PipeT2", PipeShape, canBeBuried: true, previousTier: PipeT1);
    public static readonly TransportProto TunnelBelt = new TransportProto("TunnelBelt", FlatShape, canBeBuried: true);
    public static readonly TransportProto Conveyor = new TransportProto("Conveyor", FlatShape, canBeBuried: false);
    public static readonly ProductProto Water = new ProductProto("Water", new ColorRgba(40, 110, 255, 255));

    /// <summary>
    /// A 20 by 12 map whose heights are never set, so they stay zero and every tile with negative z
    /// lies under the terrain.
    /// </summary>
    public readonly TerrainManager Terrain = new TerrainManager(20, 12);
    public readonly TerrainOccupancyManager Occupancy = new TerrainOccupancyManager();
    public readonly EntitiesManager Entities;
    public readonly TransportsManager Transports;
    public readonly ProductsSlimIdManager Products = new ProductsSlimIdManager();
    public readonly TerrainCursor Cursor;
    public readonly CameraController Camera = new CameraController();
    public readonly UiRoot Ui = new UiRoot();
    public readonly IoPortsRenderer PortsRenderer = new IoPortsRenderer();
    public readonly TransportBuildController BuildTool;
    public readonly DeleteToolController DeleteTool;
    public readonly TransportInspector Inspector = new TransportInspector();
    public readonly TransportPreviewVisualizer Preview;
    public readonly StorageBase Tank;
    public readonly Machine Boiler;
    public readonly Transport Pipe, OpenPipe, Belt, SurfacePipe;
    // The tool the game runs each frame; none while null.
    public Action ActiveTool;

    public World()
    {
        // A new world is a new scene: what the last one left in Unity goes.
        foreach (UnityEngine.Object obj in UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>()) UnityEngine.Object.Destroy(obj);
        // Field initializers have already run at this point, so Occupancy and Terrain exist; each
        // manager built here needs the ones before it.
        Entities = new EntitiesManager(Occupancy);
        Transports = new TransportsManager(Entities, Occupancy, Terrain);
        Cursor = new TerrainCursor(Terrain);
        BuildTool = new TransportBuildController(Cursor, Terrain, Occupancy);
        DeleteTool = new DeleteToolController();
        Preview = new TransportPreviewVisualizer(new TransportPreviewManager(Terrain, new LayoutEntityPreviewManager()));

        // A tank feeds a boiler through a pipe two tiles under the ground, under a road.
        Tank = Entities.Add(new StorageBase(new Proto("Tank"), T(2, 5, 0), capacity: 1000, quantity: 400));
        // Entities.Add hands out ids from 1 in the order of adding (tank 1, boiler 2, road 3, pipe
        // 4 and so on), and each building takes its origin tile over heights 0 to 2.
        Boiler = Entities.Add(new Machine(new Proto("Boiler"), T(12, 5, 0)));
        Entities.Add(new RoadEntity(new Proto("Road"), T(7, 2, 0), length: 7));
        // The pivots walk out to 13 tiles: (3,5,0), then (4,5,0), down to (4,5,-2), east to
        // (10,5,-2), up to (10,5,0), then (11,5,0). The start port sits on (3,5,0) facing -x and
        // the end port on (11,5,0) facing +x.
        Pipe = Add(PipeT2, T(3, 5, 0), T(4, 5, 0), T(4, 5, -2), T(10, 5, -2), T(10, 5, 0), T(11, 5, 0));
        // ConnectTo links both ports to each other, so the tank's output at (2,5,0), facing +x,
        // and the pipe's start port face each other.
        Pipe.StartInputPort.ConnectTo(Tank.AddPort(T(2, 5, 0), new Direction90(1, 0, 0), IoPortType.Output, PipeShape));
        Pipe.EndOutputPort.ConnectTo(Boiler.AddPort(T(12, 5, 0), new Direction90(-1, 0, 0), IoPortType.Input, PipeShape));
        ProductSlimId water = Products.Register(Water);
        // The first product registered gets slim id 0. Each SimUpdate adds the product count, 3,
        // to the pipe's MovedStepsTotal, which gives 30 after ten frames.
        for (int i = 0; i < 3; i++) Pipe.AddProduct(water, 10);
        // A pipe whose far end is open one tile down, a buried belt, and a pipe on the surface.
        OpenPipe = Add(PipeT1, T(3, 9, 0), T(4, 9, 0), T(4, 9, -1), T(8, 9, -1));
        // The belt has six tiles: down at x 14, along y 2 at z -1 to x 17, then back up. It is the
        // only buried transport with FlatShape ports.
        Belt = Add(TunnelBelt, T(14, 2, 0), T(14, 2, -1), T(17, 2, -1), T(17, 2, 0));
        SurfacePipe = Add(PipeT1, T(14, 8, 0), T(18, 8, 0));
    }

    public static Tile3i T(int x, int y, int z) => new Tile3i(x, y, z);

    /// <summary>
    /// Consecutive pivots can be any distance apart. The trajectory fills the gap along x first,
    /// then y, then z, so a diagonal pair becomes an L.
    /// </summary>
    public static TransportTrajectory Route(TransportProto proto, params Tile3i[] pivots) => new TransportTrajectory(proto, pivots);

    /// <summary>
    /// A route needs at least two tiles, because Transport reads its first two and last two tiles
    /// to face its ports. Adding the transport occupies each of its tiles with thickness 1.
    /// </summary>
    public Transport Add(TransportProto proto, params Tile3i[] pivots) => Entities.Add(new Transport(Route(proto, pivots)));

    // The game's services, less the one of type `without`.
    public DependencyResolver Resolver(Type without = null) => new DependencyResolver(new object[]
    {
        new LinesFactory(), new TransportModelFactory(), new ObjectHighlighter(), Terrain, Transports, PortsRenderer,
        Entities, Products, new ShortcutsManager(), Cursor, Occupancy, Camera, Ui,
    }.Where(service => service.GetType() != without));

    /// <summary>
    /// An assembly named UndergroundPipes that is already loaded is reused rather than read from
    /// the folder. The mod sees a config.json only if the folder has one, and resolving the type
    /// left out by `without` throws InvalidOperationException.
    /// </summary>
    public DataOnlyMod LoadMod(string modFolder = null, Type without = null) =>
        ModLoader.Load(modFolder ?? AppContext.BaseDirectory, "UndergroundPipes", Resolver(without));

    public void RunFrames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            // The simulation step comes first in each frame, and the frame then gets 0.1 s and the
            // active tool, if there is one.
            Transports.SimUpdate();
            PlayerLoop.RunFrame(0.1f, ActiveTool);
        }
    }

    // The ghosts the mod draws, each with its material's colour.
    public List<(string Name, Color Color)> Ghosts() => UnityEngine.Object.FindObjectsOfType<GameObject>()
        .Where(go => go.name.StartsWith("Underground pipe"))
        .Select(go => (go.name, go.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0].color)).ToList();

    // The HUD's toggles from the top, by their English names; the host clicks by place, as their words may be translated.
    private static readonly string[] s_toggles = { "X-ray", "Hover read-out", "Inspector", "Building icons", "Colour by product" };

    /// <summary>
    /// Only rows that hold both a label and a button icon count. An unknown name gives index -1,
    /// which makes ElementAt throw, and Single throws if a counted row has more than one button.
    /// </summary>
    public void ClickToggle(string name) => Ui.Descendants<Row>()
        .Where(row => row.Descendants<Label>().Any() && row.Descendants<ButtonIcon>().Any())
        .ElementAt(Array.IndexOf(s_toggles, name)).Descendants<ButtonIcon>().Single().Click();

    public void Print(string step)
    {
        Console.WriteLine("--- " + step);
        // The eight-space indent lines continuation lines up under the text that follows "screen:
        // ".
        Console.WriteLine("screen: " + Ui.Render().Replace("\n", "\n        "));
        foreach ((string name, Color c) in Ghosts()) Console.WriteLine($"ghost: {name} rgba({c.r:0.##}, {c.g:0.##}, {c.b:0.##}, {c.a:0.##})");
        foreach (IoPortVisual port in PortsRenderer.ShownPorts.Values) Console.WriteLine("port marker: " + port.Position);
    }

    public static void Main(string[] args)
    {
        // The language is set before the world and the mod exist, so the mod sees it from its
        // first call.
        if (args.Length > 0) LocalizationManager.CurrentLanguage = args[0];
        World world = new World();
        world.LoadMod();
        // Tile (7,5) lies over the pipe's run at z -2, away from both of its ends.
        world.Cursor.Tile = new Tile2i(7, 5);
        world.RunFrames(10);
        world.Print("cursor over the buried pipe, 10 frames");

        Console.WriteLine("--- planned routes across the road");
        void plan(string what, TransportTrajectory route)
        {
            // There is no ignore predicate, so every occupant counts. Only the message is printed,
            // and it is empty when the route is permitted.
            bool ok = world.Transports.CanBuildTransport(route, null, out LocStrFormatted error, out _);
            Console.WriteLine($"{what}: {(ok ? "permitted" : "refused: " + error)}");
        }
        // Eleven tiles: two at the surface, down to z -2 at x 5, along to x 9, then up to (9,7,0)
        // and on to (10,7,0).
        Tile3i[] underRoad = { T(4, 7, 0), T(5, 7, 0), T(5, 7, -2), T(9, 7, -2), T(9, 7, 0), T(10, 7, 0) };
        plan("pipe two tiles down", Route(PipeT1, underRoad));
        // Each tile is checked against the terrain before occupancy. All heights are zero, so the
        // conveyor is refused at (5,7,-1) with "Conveyor can't go under the terrain", unless an
        // earlier tile is already blocked.
        plan("conveyor two tiles down", Route(Conveyor, underRoad));
        plan("pipe at the surface", Route(PipeT1, T(4, 7, 0), T(10, 7, 0)));
        // The route reaches (8,6,-1) a second time when it turns back from (8,7,-1). The crossing
        // check runs only after every tile has passed the terrain and occupancy checks.
        plan("pipe crossing itself", Route(PipeT1, T(5, 6, -1), T(9, 6, -1), T(9, 7, -1), T(8, 7, -1), T(8, 6, -1)));
        // The pump covers (5,7) over heights 0 to 2, which overlaps the route's second tile
        // (5,7,0). So the refusal reads "Blocked by Pump", unless the first tile is already
        // blocked.
        Machine pump = world.Entities.Add(new Machine(new Proto("Pump"), T(5, 7, 0)));
        plan("pipe two tiles down, with a pump on the route", Route(PipeT1, underRoad));
        // Destroying the pump releases its tile, so later routes and previews don't collide with
        // it.
        world.Entities.Destroy(pump);

        Console.WriteLine("--- build tool over the road");
        foreach (TransportProto proto in new[] { PipeT2, Conveyor, PipeT1 })
        {
            world.BuildTool.Activate(proto);
            world.BuildTool.InputUpdate();
            Console.Write($"{proto.Id}: picked at height {world.BuildTool.PickedPosition.Z}; down key:");
            for (int i = 0; i < 4; i++)
            {
                world.BuildTool.OnDownKey();
                Console.Write(" " + world.Cursor.RelativeHeight.Value);
            }
            Console.WriteLine($" (down sound x{world.BuildTool.DownSound.PlayCount}, invalid sound x{world.BuildTool.InvalidOpSound.PlayCount} so far)");
        }

        // The error route drops straight down at (4,8) to z -3 and runs to (6,8,-3), six tiles in
        // all. The zipper's tile (9,7,-2) is the last buried tile of underRoad before it rises.
        world.Preview.Show(new TransportPreviewSpec
        {
            OkTraj = Route(PipeT2, underRoad).CreateOption(),
            ErrTraj = Route(PipeT2, T(4, 8, 0), T(4, 8, -3), T(6, 8, -3)).CreateOption(),
            MiniZipAtEnd = new MiniZipperAtResult(true, T(9, 7, -2), new Proto("MiniZipper")),
        });
        world.Print("preview of a route two tiles down, an error route and a zipper at a buried end");
        world.Preview.Clear();

        world.BuildTool.Activate(PipeT2);
        // The tool's method becomes the Action that every frame calls until ActiveTool changes,
        // and ActiveTool is set to null after the delete tool.
        world.ActiveTool = world.BuildTool.InputUpdate;
        world.RunFrames(1);
        world.Print("build tool with a pipe");
        world.ActiveTool = world.DeleteTool.InputUpdate;
        world.RunFrames(1);
        world.Print("delete tool");
        world.ActiveTool = null;

        world.Inspector.OnEntityClicked(world.Pipe);
        world.RunFrames(12);
        // The tank end's button is found by its rendered text, and First throws if no button
        // renders that way. The tank's Position2f is (2.5, 5.5), the centre of its origin tile.
        world.Ui.Descendants<ButtonIcon>().First(button => button.Render() == "([Tank])").Click();
        world.Print($"pipe clicked, 12 frames; its tank end button clicked: camera at {world.Camera.Position}");

        world.Cursor.Tile = new Tile2i(15, 10);
        world.ClickToggle("Colour by product");
        world.RunFrames(10);
        world.Print("cursor over bare ground, colour by product on");
        world.ClickToggle("Building icons");
        world.Cursor.Tile = new Tile2i(7, 5);
        world.RunFrames(10);
        world.Print("cursor back over the pipe, building icons off");
        world.ClickToggle("X-ray");
        world.RunFrames(1);
        world.Print("x-ray off");
        world.ClickToggle("X-ray");
        // Destroy takes the pipe out of the entities, so SimUpdate no longer steps it. It also
        // releases the pipe's 13 tiles and disconnects its ports, which clears the tank's and the
        // boiler's links too.
        world.Entities.Destroy(world.Pipe);
        world.RunFrames(10);
        world.Print("x-ray on again, the pipe destroyed");
    }
}
