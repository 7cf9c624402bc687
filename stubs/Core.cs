// Stand-in for the game's simulation API (Mafi.Core.*), which can't be had here: terrain heights, occupancy of
// tiles by entities with a height range, transports with trajectories, ports and moving products, storages and
// machines. Only what the mod calls, plus what the host needs to build a world.
using System.Runtime.CompilerServices;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Localization;

namespace Mafi.Core
{
    public readonly record struct EntityId(int Value)
    {
        public override string ToString() => Value.ToString();
    }

    public readonly record struct Quantity(int Value);
}

namespace Mafi.Core.Prototypes
{
    public interface IProtoWithIcon
    {
        string Id { get; }
    }

    // A proto's name is its id: the stand-in has no translations of its own.
    public class Proto : IProtoWithIcon
    {
        public Proto(string id)
        {
            Id = id;
            Strings = new ProtoStrings(new LocStr(id));
        }

        public string Id { get; }

        public ProtoStrings Strings { get; }
    }

    public readonly record struct ProtoStrings(LocStr Name);

    public sealed class ProtoRegistrator { }
}

namespace Mafi.Core.Products
{
    public sealed class ProductProto : Proto
    {
        public static readonly ProductProto Phantom = new ProductProto("Phantom", default) { IsPhantom = true };

        public ProductProto(string id, ColorRgba color) : base(id)
        {
            Graphics = new ProductGraphics(color);
        }

        public bool IsPhantom { get; private init; }

        public ProductGraphics Graphics { get; }
    }

    public readonly record struct ProductGraphics(ColorRgba Color);

    public readonly record struct ProductSlimId(int Value)
    {
        public ProductProto ToFullOrPhantom(ProductsSlimIdManager manager) => manager.GetFullOrPhantom(this);
    }

    public sealed class ProductsSlimIdManager
    {
        private readonly List<ProductProto> m_products = new List<ProductProto>();

        public ProductSlimId Register(ProductProto product)
        {
            m_products.Add(product);
            return new ProductSlimId(m_products.Count - 1);
        }

        internal ProductProto GetFullOrPhantom(ProductSlimId id) =>
            id.Value >= 0 && id.Value < m_products.Count ? m_products[id.Value] : ProductProto.Phantom;
    }
}

namespace Mafi.Core.Terrain
{
    public sealed class TerrainManager
    {
        private readonly int[,] m_heights;

        public TerrainManager(int width, int height)
        {
            m_heights = new int[width, height];
        }

        public bool IsValidCoord(Tile2i tile) =>
            tile.X >= 0 && tile.Y >= 0 && tile.X < m_heights.GetLength(0) && tile.Y < m_heights.GetLength(1);

        public HeightTilesI GetHeight(Tile2i tile) => new HeightTilesI(m_heights[tile.X, tile.Y]);

        public void SetHeight(Tile2i tile, HeightTilesI height) => m_heights[tile.X, tile.Y] = height.Value;
    }

    // Which entities take which tiles, each over a height range [bottom, bottom + thickness).
    public sealed class TerrainOccupancyManager
    {
        private readonly Dictionary<Tile2i, List<(IStaticEntity Entity, int Bottom, int Top)>> m_tiles =
            new Dictionary<Tile2i, List<(IStaticEntity, int, int)>>();

        internal void Occupy(IStaticEntity entity, Tile3i bottom, int thickness)
        {
            if (!m_tiles.TryGetValue(bottom.Xy, out var list)) m_tiles[bottom.Xy] = list = new List<(IStaticEntity, int, int)>();
            list.Add((entity, bottom.Z, bottom.Z + thickness));
        }

        internal void Release(IStaticEntity entity)
        {
            foreach (var list in m_tiles.Values) list.RemoveAll(o => o.Entity == entity);
        }

        // The first occupant of type T on the tile whose range overlaps [from.Z, from.Z + thickness), skipping
        // those that ignore names.
        public bool TryGetOccupyingEntityInRange<T>(Tile3i from, ThicknessTilesI thickness, ref T entity, Predicate<EntityId> ignore) where T : class
        {
            if (!m_tiles.TryGetValue(from.Xy, out var list)) return false;
            foreach (var occupant in list)
            {
                if (occupant.Entity is T match && occupant.Bottom < from.Z + thickness.Value && from.Z < occupant.Top
                    && (ignore == null || !ignore(occupant.Entity.Id)))
                {
                    entity = match;
                    return true;
                }
            }
            return false;
        }

        public bool AreTilesSelfColliding(ReadOnlySpan<Tile3i> tiles)
        {
            HashSet<Tile3i> seen = new HashSet<Tile3i>();
            foreach (Tile3i tile in tiles)
            {
                if (!seen.Add(tile)) return true;
            }
            return false;
        }
    }
}

namespace Mafi.Core.Entities
{
    public interface IEntity
    {
        EntityId Id { get; }

        bool IsDestroyed { get; }

        Proto Prototype { get; }
    }

    public interface IEntityWithPosition : IEntity
    {
        Tile2f Position2f { get; }
    }

    public sealed class EntitiesManager
    {
        private readonly Dictionary<EntityId, IEntity> m_entities = new Dictionary<EntityId, IEntity>();
        private readonly TerrainOccupancyManager m_occupancy;
        private int m_lastId;

        public EntitiesManager(TerrainOccupancyManager occupancy)
        {
            m_occupancy = occupancy;
        }

        public IEnumerable<IEntity> Entities => m_entities.Values;

        public T Add<T>(T entity) where T : StaticEntity
        {
            entity.Id = new EntityId(++m_lastId);
            m_entities.Add(entity.Id, entity);
            foreach ((Tile3i bottom, int thickness) in entity.OccupiedRanges) m_occupancy.Occupy(entity, bottom, thickness);
            return entity;
        }

        public void Destroy(StaticEntity entity)
        {
            entity.IsDestroyed = true;
            m_entities.Remove(entity.Id);
            m_occupancy.Release(entity);
            foreach (IoPort port in entity.Ports) port.Disconnect();
        }

        public bool TryGetEntity(EntityId id, out IEntity entity) => m_entities.TryGetValue(id, out entity);
    }
}

namespace Mafi.Core.Entities.Static
{
    public interface IStaticEntity : IEntity { }

    public abstract class StaticEntity : IStaticEntity, IEntityWithPorts, IEntityWithPosition
    {
        private readonly List<IoPort> m_ports = new List<IoPort>();

        protected StaticEntity(Proto prototype, Tile3i origin)
        {
            Prototype = prototype;
            Origin = origin;
        }

        public EntityId Id { get; internal set; }

        public bool IsDestroyed { get; internal set; }

        public Proto Prototype { get; }

        public Tile3i Origin { get; }

        public Tile2f Position2f => new Tile2f(Origin.X + 0.5f, Origin.Y + 0.5f);

        public IReadOnlyList<IoPort> Ports => m_ports;

        // A building stands two tiles tall on its origin tile.
        public virtual IEnumerable<(Tile3i Bottom, int Thickness)> OccupiedRanges => new[] { (Origin, 2) };

        public IoPort AddPort(Tile3i position, Direction90 direction, IoPortType type, IoPortShapeProto shape)
        {
            IoPort port = new IoPort(this, position, direction, type, shape);
            m_ports.Add(port);
            return port;
        }
    }
}

namespace Mafi.Core.Entities.Static.Layout
{
    public enum EntityPlacementPhase { FinalPreview }

    public readonly record struct TileTransform(Tile3i Position, Rotation90 Rotation, bool IsReflected);
}

namespace Mafi.Core.Ports
{
    public interface IEntityWithPorts : IEntity
    {
        IReadOnlyList<IoPort> Ports { get; }
    }
}

namespace Mafi.Core.Ports.Io
{
    public enum IoPortType { Input, Output }

    public sealed class IoPortShapeProto : Proto
    {
        public IoPortShapeProto(string id) : base(id) { }
    }

    public sealed class IoPort
    {
        internal IoPort(IEntityWithPorts ownerEntity, Tile3i position, Direction90 direction, IoPortType type, IoPortShapeProto shapePrototype)
        {
            OwnerEntity = ownerEntity;
            Position = position;
            Direction = direction;
            Type = type;
            ShapePrototype = shapePrototype;
        }

        public IEntityWithPorts OwnerEntity { get; }

        public Tile3i Position { get; }

        public Direction90 Direction { get; }

        public IoPortType Type { get; }

        public IoPortShapeProto ShapePrototype { get; }

        // The ports of a transport are its two ends.
        public bool IsEndPort => OwnerEntity is Transport;

        public Option<IoPort> ConnectedPort { get; private set; }

        public bool IsConnected => ConnectedPort.HasValue;

        public void ConnectTo(IoPort other)
        {
            ConnectedPort = Option<IoPort>.Some(other);
            other.ConnectedPort = Option<IoPort>.Some(this);
        }

        internal void Disconnect()
        {
            if (ConnectedPort.HasValue) ConnectedPort.Value.ConnectedPort = Option<IoPort>.None;
            ConnectedPort = Option<IoPort>.None;
        }
    }
}

namespace Mafi.Core.Buildings.Storages
{
    public class StorageBase : StaticEntity
    {
        public StorageBase(Proto prototype, Tile3i origin, int capacity, int quantity) : base(prototype, origin)
        {
            Capacity = new Quantity(capacity);
            CurrentQuantity = new Quantity(quantity);
        }

        public Quantity Capacity { get; }

        public Quantity CurrentQuantity { get; }
    }
}

namespace Mafi.Core.Factory.Machines
{
    public class Machine : StaticEntity
    {
        public Machine(Proto prototype, Tile3i origin) : base(prototype, origin) { }
    }
}

namespace Mafi.Core.Factory.Transports
{
    public sealed class TransportProto : Proto
    {
        public TransportProto(string id, IoPortShapeProto portsShape, bool canBeBuried, TransportProto previousTier = null) : base(id)
        {
            PortsShape = portsShape;
            CanBeBuried = canBeBuried;
            Upgrade = new UpgradeTiers(previousTier.CreateOption());
        }

        public IoPortShapeProto PortsShape { get; }

        public bool CanBeBuried { get; }

        public UpgradeTiers Upgrade { get; }
    }

    public readonly record struct UpgradeTiers(Option<TransportProto> PreviousTier);

    // The tiles a transport runs through: from each pivot to the next in unit steps, along x, then y, then z.
    public sealed class TransportTrajectory
    {
        public TransportTrajectory(TransportProto transportProto, IEnumerable<Tile3i> pivots)
        {
            TransportProto = transportProto;
            List<Tile3i> tiles = new List<Tile3i>();
            foreach (Tile3i pivot in pivots)
            {
                if (tiles.Count == 0) tiles.Add(pivot);
                while (tiles[^1] != pivot)
                {
                    Tile3i at = tiles[^1];
                    tiles.Add(at.X != pivot.X ? at with { X = at.X + Math.Sign(pivot.X - at.X) }
                        : at.Y != pivot.Y ? at with { Y = at.Y + Math.Sign(pivot.Y - at.Y) }
                        : at with { Z = at.Z + Math.Sign(pivot.Z - at.Z) });
                }
            }
            OccupiedTiles = new ImmutableArray<Tile3i>(tiles);
        }

        public TransportProto TransportProto { get; }

        public ImmutableArray<Tile3i> OccupiedTiles { get; }

        // One product per tile.
        public int MaxProducts => OccupiedTiles.Length;

        public float TrajectoryLength => OccupiedTiles.Length;
    }

    public readonly record struct TransportedProductMutable(ProductSlimId SlimId, int QuantityValue);

    public sealed class Transport : StaticEntity
    {
        private readonly List<TransportedProductMutable> m_products = new List<TransportedProductMutable>();

        public Transport(TransportTrajectory trajectory) : base(trajectory.TransportProto, trajectory.OccupiedTiles.AsSlice[0])
        {
            Trajectory = trajectory;
            ReadOnlySpan<Tile3i> tiles = trajectory.OccupiedTiles.AsSlice;
            StartInputPort = AddPort(tiles[0], step(tiles[1], tiles[0]), IoPortType.Input, Prototype.PortsShape);
            EndOutputPort = AddPort(tiles[^1], step(tiles[^2], tiles[^1]), IoPortType.Output, Prototype.PortsShape);
        }

        public new TransportProto Prototype => (TransportProto)base.Prototype;

        public TransportTrajectory Trajectory { get; }

        public IoPort StartInputPort { get; }

        public IoPort EndOutputPort { get; }

        public ReadOnlyList<TransportedProductMutable> TransportedProducts => new ReadOnlyList<TransportedProductMutable>(m_products);

        public TransportedProductMutable? FirstProduct => m_products.Count > 0 ? m_products[0] : null;

        public int MovedStepsTotal { get; private set; }

        public override IEnumerable<(Tile3i Bottom, int Thickness)> OccupiedRanges => Trajectory.OccupiedTiles.AsSlice.ToArray().Select(t => (t, 1));

        public void AddProduct(ProductSlimId product, int quantity) => m_products.Add(new TransportedProductMutable(product, quantity));

        // One simulation step: each product on the transport moves one step along it.
        internal void SimStep() => MovedStepsTotal += m_products.Count;

        private static Direction90 step(Tile3i from, Tile3i to) => new Direction90(to.X - from.X, to.Y - from.Y, to.Z - from.Z);
    }

    public readonly record struct MiniZipperAtResult(bool IsValid, Tile3i Position, Proto ZipperProto);

    public static class TransportHelper
    {
        // The lowest height at the tile, from the terrain up, that no entity occupies.
        public static HeightTilesI GetLowestNonCollidingHeight(Tile2i tile, TerrainManager terrain, TerrainOccupancyManager occupancy)
        {
            int z = terrain.GetHeight(tile).Value;
            IStaticEntity occupant = null;
            while (occupancy.TryGetOccupyingEntityInRange(new Tile3i(tile.X, tile.Y, z), ThicknessTilesI.One, ref occupant, null)) z++;
            return new HeightTilesI(z);
        }
    }

    public sealed class TransportsManager
    {
        private readonly EntitiesManager m_entities;
        private readonly TerrainOccupancyManager m_occupancyManager;
        private readonly TerrainManager m_terrain;

        public TransportsManager(EntitiesManager entities, TerrainOccupancyManager occupancyManager, TerrainManager terrain)
        {
            m_entities = entities;
            m_occupancyManager = occupancyManager;
            m_terrain = terrain;
        }

        public IEnumerable<Transport> Transports => m_entities.Entities.OfType<Transport>();

        // What the build tool asks before it places a planned trajectory.
        public bool CanBuildTransport(TransportTrajectory trajectory, Predicate<EntityId> ignoreForCollisions,
            out LocStrFormatted error, out Option<IStaticEntity> blockingEntity) =>
            canBuildTransport(trajectory, ignoreForCollisions, out error, out blockingEntity);

        public void SimUpdate()
        {
            foreach (Transport transport in Transports) transport.SimStep();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool canBuildTransport(TransportTrajectory trajectory, Predicate<EntityId> ignoreForCollisions,
            out LocStrFormatted error, out Option<IStaticEntity> blockingEntity)
        {
            blockingEntity = Option<IStaticEntity>.None;
            ReadOnlySpan<Tile3i> tiles = trajectory.OccupiedTiles.AsSlice;
            foreach (Tile3i tile in tiles)
            {
                if (!trajectory.TransportProto.CanBeBuried && tile.Z < m_terrain.GetHeight(tile.Xy).Value)
                {
                    error = new LocStrFormatted(trajectory.TransportProto.Id + " can't go under the terrain");
                    return false;
                }
                IStaticEntity occupant = null;
                if (m_occupancyManager.TryGetOccupyingEntityInRange(tile, ThicknessTilesI.One, ref occupant, ignoreForCollisions))
                {
                    error = new LocStrFormatted("Blocked by " + occupant.Prototype.Strings.Name.TranslatedString);
                    blockingEntity = Option<IStaticEntity>.Some(occupant);
                    return false;
                }
            }
            if (m_occupancyManager.AreTilesSelfColliding(tiles))
            {
                error = new LocStrFormatted("The transport crosses itself");
                return false;
            }
            error = LocStrFormatted.Empty;
            return true;
        }
    }
}
