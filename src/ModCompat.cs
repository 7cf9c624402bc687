using System;
using System.Linq;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Terrain;
using Mafi.Unity.Ui.Controllers;

namespace UndergroundPipes
{
    /// <summary>
    /// Roads come from another mod, the road mod. This mod can't reference it, so it tells a road by the
    /// name of its type.
    /// </summary>
    internal static class RoadModCompat
    {
        private const string RoadEntityTypeName = "RoadMod.RoadEntity";

        private static EntitiesManager s_entities;

        /// <summary>Without the entities manager, an occupant's id can't be told to be a road.</summary>
        public static bool Available => s_entities != null;

        public static void Initialize(EntitiesManager entities)
        {
            s_entities = entities;
        }

        public static bool IsRoadType(Type type)
        {
            return type?.FullName == RoadEntityTypeName;
        }

        /// <summary>
        /// The game's occupancy check over every tile, except that a road does not block a tile where the
        /// transport runs below the surface. The first other occupant is the blocker.
        /// </summary>
        public static bool CanAddIgnoringBuriedRoads(TerrainOccupancyManager occupancy, TerrainManager terrain,
            ReadOnlySpan<Tile3i> tiles, Predicate<EntityId> ignoreForCollisions, out IStaticEntity blocker)
        {
            foreach (Tile3i tile in tiles)
            {
                bool buried = UndergroundPipeRules.IsBuried(tile, terrain);
                blocker = null;
                if (occupancy.TryGetOccupyingEntityInRange(tile, ThicknessTilesI.One, ref blocker,
                        id => (ignoreForCollisions != null && ignoreForCollisions(id)) || (buried && isRoad(id))))
                {
                    return false;
                }
            }
            blocker = null;
            return true;
        }

        private static bool isRoad(EntityId id)
        {
            return s_entities.TryGetEntity(id, out IEntity entity) && IsRoadType(entity.GetType());
        }
    }

    internal static class ModCompat
    {
        /// <summary>The Harmony id that UndergroundPipesMod patches under.</summary>
        private const string HarmonyId = "UndergroundPipes";

        /// <summary>
        /// True when another mod has patched the down key too, to bury transports its own way; the
        /// down-key patch then leaves the key to the game and that mod.
        /// </summary>
        public static bool CheatBuryingActive
        {
            get
            {
                Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(TransportBuildController), "transportDown"));
                return patches != null && patches.Owners.Any(owner => owner != HarmonyId);
            }
        }
    }
}
