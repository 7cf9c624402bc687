using System;
using System.Collections.Generic;
using Mafi;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Terrain;

namespace UndergroundPipes
{
    /// <summary>
    /// When a transport counts as buried: a tile of it lies below the terrain surface at its x/y.
    /// </summary>
    internal static class UndergroundPipeRules
    {
        public static bool IsBuried(Tile3i tile, TerrainManager terrain)
        {
            return tile.Z < terrain.GetHeight(tile.Xy).Value;
        }

        public static bool HasBuriedSection(TransportTrajectory trajectory, TerrainManager terrain)
        {
            return GetMaxBuriedDepth(trajectory, terrain) > 0;
        }

        /// <summary>The most tiles that any tile of the trajectory lies below the surface; 0 when none.</summary>
        public static int GetMaxBuriedDepth(TransportTrajectory trajectory, TerrainManager terrain)
        {
            int depth = 0;
            foreach (Tile3i tile in trajectory.OccupiedTiles.AsSlice)
            {
                depth = Math.Max(depth, terrain.GetHeight(tile.Xy).Value - tile.Z);
            }
            return depth;
        }

        /// <summary>
        /// Each unbroken buried run of the trajectory as a trajectory of its own, in order, so that each run
        /// is drawn with its own depth colour.
        /// </summary>
        public static List<TransportTrajectory> CreateBuriedSubTrajectories(TransportTrajectory trajectory, TerrainManager terrain)
        {
            List<TransportTrajectory> runs = new List<TransportTrajectory>();
            List<Tile3i> run = new List<Tile3i>();
            ReadOnlySpan<Tile3i> tiles = trajectory.OccupiedTiles.AsSlice;
            // One step past the last tile closes a run that reaches the end.
            for (int i = 0; i <= tiles.Length; i++)
            {
                if (i < tiles.Length && IsBuried(tiles[i], terrain))
                {
                    run.Add(tiles[i]);
                }
                else if (run.Count > 0)
                {
                    runs.Add(new TransportTrajectory(trajectory.TransportProto, run));
                    run = new List<Tile3i>();
                }
            }
            return runs;
        }
    }
}
