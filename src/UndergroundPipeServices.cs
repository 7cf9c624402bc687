using Mafi.Core.Products;
using Mafi.Core.Terrain;

namespace UndergroundPipes
{
    /// <summary>Game services that EarlyInit hands to the parts that are not initialised with them.</summary>
    internal static class UndergroundPipeServices
    {
        public static TerrainManager Terrain { get; private set; }

        public static ProductsSlimIdManager ProductsSlimIds { get; set; }

        public static void Initialize(TerrainManager terrain)
        {
            Terrain = terrain;
        }
    }
}
