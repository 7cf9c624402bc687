// Stand-in for the road mod, another mod that UndergroundPipes can't reference: its road entity. A road
// claims the ground under it for its foundation, so the game refuses any transport through that ground.
using Mafi;
using Mafi.Core.Entities.Static;
using Mafi.Core.Prototypes;

namespace RoadMod
{
    public sealed class RoadEntity : StaticEntity
    {
        private const int FoundationDepth = 4;
        private readonly int m_length;

        // A straight road from the origin along y.
        public RoadEntity(Proto prototype, Tile3i origin, int length) : base(prototype, origin)
        {
            m_length = length;
        }

        public override IEnumerable<(Tile3i Bottom, int Thickness)> OccupiedRanges =>
            Enumerable.Range(0, m_length).Select(i => (new Tile3i(Origin.X, Origin.Y + i, Origin.Z - FoundationDepth), FoundationDepth + 1));
    }
}
