using Mafi.Core.Factory.Transports;
using UndergroundPipes;
using Xunit;

// The mod's state is static and Harmony patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    // A world of the example host with the mod loaded into it, as the game loads it.
    public static World Loaded(string modFolder = null, Type without = null)
    {
        // The test process already holds the mod's assembly, as the game does after its first load.
        _ = typeof(UndergroundPipesMod);
        World world = new World();
        world.LoadMod(modFolder, without);
        return world;
    }

    // A mod folder with the given files, the mod's dll aside.
    public static string ModFolder(params (string Path, string Text)[] files)
    {
        string folder = Directory.CreateTempSubdirectory("UndergroundPipes").FullName;
        foreach ((string path, string text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path)));
            File.WriteAllText(Path.Combine(folder, path), text);
        }
        return folder;
    }

    public static int[] PressDown(World world, TransportProto proto, int times)
    {
        world.BuildTool.Activate(proto);
        return Enumerable.Range(0, times).Select(_ => { world.BuildTool.OnDownKey(); return world.Cursor.RelativeHeight.Value; }).ToArray();
    }
}
