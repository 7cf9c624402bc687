// Stand-in for the game's base API (Mafi.*), which can't be had here: only what the mod calls, plus what the
// host needs to run it. The game's mod loading is ModLoader.
using System.Reflection;
using System.Text.Json;
using Mafi.Collections;
using Mafi.Core.Prototypes;
using Mafi.Serialization;

namespace Mafi
{
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Info(string message) => write("INFO " + message);

        public static void Warning(string message) => write("WARNING " + message);

        private static void write(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public readonly struct Option<T> where T : class
    {
        private readonly T m_value;

        private Option(T value)
        {
            m_value = value;
        }

        public static Option<T> None => default;

        public static Option<T> Some(T value) => new Option<T>(value);

        public bool HasValue => m_value != null;

        public bool IsNone => m_value == null;

        public T Value => m_value ?? throw new InvalidOperationException("The option has no value.");
    }

    public static class OptionExtensions
    {
        public static Option<T> CreateOption<T>(this T value) where T : class => Option<T>.Some(value);
    }

    // Holds the game's services by their type; asking for one it doesn't hold throws.
    public sealed class DependencyResolver
    {
        private readonly Dictionary<Type, object> m_services;

        public DependencyResolver(IEnumerable<object> services)
        {
            m_services = services.ToDictionary(s => s.GetType());
        }

        public T Resolve<T>() => m_services.TryGetValue(typeof(T), out object service)
            ? (T)service
            : throw new InvalidOperationException("No instance of " + typeof(T).Name + " is registered.");
    }

    public readonly record struct HeightTilesI(int Value)
    {
        public static HeightTilesI Zero => default;
    }

    public readonly record struct ThicknessTilesI(int Value)
    {
        public static ThicknessTilesI One => new ThicknessTilesI(1);

        public static ThicknessTilesI operator -(ThicknessTilesI a, ThicknessTilesI b) => new ThicknessTilesI(a.Value - b.Value);

        public ThicknessTilesI Max(ThicknessTilesI other) => Value >= other.Value ? this : other;
    }

    public readonly record struct Tile2i(int X, int Y);

    public readonly record struct Tile2f(float X, float Y)
    {
        public override string ToString() => $"({X}, {Y})";
    }

    public readonly record struct Tile3i(int X, int Y, int Z)
    {
        public Tile2i Xy => new Tile2i(X, Y);

        public static Tile3i operator +(Tile3i tile, ThicknessTilesI thickness) => new Tile3i(tile.X, tile.Y, tile.Z + thickness.Value);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public readonly record struct Tile3f(float X, float Y, float Z)
    {
        public Tile3i Tile3i => new Tile3i((int)MathF.Floor(X), (int)MathF.Floor(Y), (int)MathF.Floor(Z));
    }

    public readonly record struct Rotation90(int Quarters);

    // A port's facing, as a unit step out of its tile.
    public readonly record struct Direction90(int X, int Y, int Z);

    public readonly record struct ColorRgba(int R, int G, int B, int A);

    public readonly record struct VersionSlim(int Major, int Minor);
}

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue> { }
}

namespace Mafi.Collections.ImmutableCollections
{
    public readonly struct ImmutableArray<T>
    {
        private readonly T[] m_items;

        public ImmutableArray(IEnumerable<T> items)
        {
            m_items = items.ToArray();
        }

        public int Length => m_items.Length;

        public ReadOnlySpan<T> AsSlice => m_items;
    }
}

namespace Mafi.Collections.ReadonlyCollections
{
    public readonly struct ReadOnlyList<T>
    {
        private readonly IReadOnlyList<T> m_items;

        public ReadOnlyList(IReadOnlyList<T> items)
        {
            m_items = items;
        }

        public IndexableEnumerator<T> GetEnumerator() => new IndexableEnumerator<T>(m_items);
    }

    public struct IndexableEnumerator<T>
    {
        private readonly IReadOnlyList<T> m_items;
        private int m_index;

        public IndexableEnumerator(IReadOnlyList<T> items)
        {
            m_items = items;
            m_index = -1;
        }

        public T Current => m_items[m_index];

        public bool MoveNext() => ++m_index < m_items.Count;
    }
}

namespace Mafi.Localization
{
    public readonly struct LocStrFormatted
    {
        public LocStrFormatted(string value)
        {
            Value = value;
        }

        public static LocStrFormatted Empty => new LocStrFormatted("");

        public string Value { get; }

        public override string ToString() => Value ?? "";
    }

    public readonly record struct LocStr(string TranslatedString);

    public static class LocalizationManager
    {
        // The language the player picked in the game, e.g. "en" or "fr".
        public static string CurrentLanguage { get; set; } = "en";
    }
}

namespace Mafi.Serialization
{
    // A mod's config.json as the game hands it in.
    public sealed class JsonConfig
    {
        private readonly JsonElement m_root;

        public JsonConfig(string json)
        {
            m_root = JsonDocument.Parse(json).RootElement.Clone();
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            if (m_root.ValueKind == JsonValueKind.Object && m_root.TryGetProperty(key, out JsonElement element))
            {
                value = element.Deserialize<T>();
                return true;
            }
            value = default;
            return false;
        }
    }
}

namespace Mafi.Core.Mods
{
    public sealed class ModManifest
    {
        public ModManifest(string rootDirectoryPath)
        {
            RootDirectoryPath = rootDirectoryPath;
        }

        public string RootDirectoryPath { get; }
    }

    public abstract class DataOnlyMod
    {
        protected DataOnlyMod(ModManifest manifest) { }

        // The mod folder's config.json; null when the folder has none.
        public JsonConfig JsonConfig { get; internal set; }

        public abstract void RegisterPrototypes(ProtoRegistrator registrator);

        public abstract void EarlyInit(DependencyResolver resolver);

        public abstract void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues);
    }

    // The game's mod loading: the mod's assembly in its folder, the mod class in it, its config.json, then
    // RegisterPrototypes and EarlyInit.
    public static class ModLoader
    {
        public static DataOnlyMod Load(string modFolder, string assemblyName, DependencyResolver resolver)
        {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == assemblyName)
                ?? Assembly.LoadFrom(Path.Combine(modFolder, assemblyName + ".dll"));
            Type modType = assembly.GetTypes().Single(t => typeof(DataOnlyMod).IsAssignableFrom(t) && !t.IsAbstract);
            DataOnlyMod mod = (DataOnlyMod)Activator.CreateInstance(modType, new ModManifest(modFolder));
            string configPath = Path.Combine(modFolder, "config.json");
            mod.JsonConfig = File.Exists(configPath) ? new JsonConfig(File.ReadAllText(configPath)) : null;
            mod.RegisterPrototypes(new ProtoRegistrator());
            mod.EarlyInit(resolver);
            return mod;
        }
    }
}
