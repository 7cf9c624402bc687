// Stand-in for the game's Unity side (Mafi.Unity.*), which can't be had here: the renderer parts keep plain
// objects so that what is drawn can be read back, and the tools expose the members the game's input calls.
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Unity.InputControl;
using Mafi.Unity.InputControl.Factory;
using UnityEngine;

namespace Mafi.Unity
{
    public sealed class LinesFactory { }

    // Nothing is drawn, so a highlight leaves no trace.
    public sealed class ObjectHighlighter
    {
        public void Highlight(GameObject go, ColorRgba color) { }

        public void RemoveAllHighlights(GameObject go) { }
    }
}

namespace Mafi.Unity.Utils
{
    public enum Layer { Default }

    public static class LayerExtensions
    {
        public static int ToId(this Layer layer) => (int)layer;
    }
}

namespace Mafi.Unity.Camera
{
    public sealed class CameraController
    {
        public Tile2f Position { get; private set; }

        public void PanTo(Tile2f position) => Position = position;
    }
}

namespace Mafi.Unity.InputControl
{
    public sealed class TerrainCursor
    {
        private readonly TerrainManager m_terrain;

        public TerrainCursor(TerrainManager terrain)
        {
            m_terrain = terrain;
        }

        // The tile under the mouse, set by the host; null while the mouse is off the terrain.
        public Tile2i? Tile { get; set; }

        public ThicknessTilesI RelativeHeight { get; set; }

        public bool TryComputeCurrentPosition(ref Tile3f position)
        {
            if (Tile is not Tile2i tile || !m_terrain.IsValidCoord(tile)) return false;
            position = new Tile3f(tile.X + 0.5f, tile.Y + 0.5f, m_terrain.GetHeight(tile).Value);
            return true;
        }
    }

    public sealed class ShortcutsManager { }

    // The game's inspector window for a transport; the stand-in draws no window of its own.
    public sealed class TransportInspector
    {
        // What the game's click on an entity in the world calls.
        public void OnEntityClicked(IEntity entity)
        {
            if (entity is Transport transport) openFor(transport);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void openFor(Transport transport) { }
    }
}

namespace Mafi.Unity.InputControl.Factory
{
    public sealed class LayoutEntityPreviewManager
    {
        public LayoutEntityPreview CreatePreview(Proto proto, EntityPlacementPhase phase, TileTransform transform, bool showPorts,
            bool showArrows, bool showSupports, bool isHighlighted, Material overrideMaterial, bool castShadows, bool isTransparent)
        {
            GameObject root = new GameObject(proto.Id + " preview");
            GameObject model = new GameObject(proto.Id + " model");
            model.transform.SetParent(root.transform);
            model.AddComponent<Renderer>().sharedMaterials = new[] { overrideMaterial ?? new Material(Shader.Find("Unlit/Color")) };
            return new LayoutEntityPreview(root);
        }
    }

    public sealed class LayoutEntityPreview
    {
        internal LayoutEntityPreview(GameObject entityPreviewGameObject)
        {
            EntityPreviewGameObject = entityPreviewGameObject;
        }

        public GameObject EntityPreviewGameObject { get; private set; }

        // The stand-in keeps no pool: the preview's object is destroyed.
        public void DestroyAndReturnToPool()
        {
            UnityEngine.Object.Destroy(EntityPreviewGameObject);
            EntityPreviewGameObject = null;
        }
    }
}

namespace Mafi.Unity.Factory.Transports
{
    public sealed class TransportModelFactory
    {
        public GameObject CreateModel(TransportTrajectory trajectory, bool withPorts, bool withSupports, bool isPreview, Material material)
        {
            GameObject model = new GameObject("Transport model " + trajectory.TransportProto.Id);
            model.AddComponent<Renderer>().sharedMaterials = new[] { material };
            return model;
        }
    }

    public sealed class TransportPreviewSpec
    {
        public Option<TransportTrajectory> OkTraj { get; init; }

        public Option<TransportTrajectory> ErrTraj { get; init; }

        public Option<TransportTrajectory> HighlightTraj { get; init; }

        public MiniZipperAtResult MiniZipAtStart { get; init; }

        public MiniZipperAtResult MiniZipAtEnd { get; init; }
    }

    public sealed class TransportPreviewManager
    {
        public TransportPreviewManager(TerrainManager terrainManager, LayoutEntityPreviewManager entityPreviewManager)
        {
            TerrainManager = terrainManager;
            EntityPreviewManager = entityPreviewManager;
        }

        public TerrainManager TerrainManager { get; }

        public LayoutEntityPreviewManager EntityPreviewManager { get; }
    }

    // Draws the build tool's planned route; the stand-in keeps what it was asked to show.
    public sealed class TransportPreviewVisualizer
    {
        private readonly TransportPreviewManager m_previewManager;

        public TransportPreviewVisualizer(TransportPreviewManager previewManager)
        {
            m_previewManager = previewManager;
        }

        public TransportPreviewSpec Spec { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(TransportPreviewSpec spec) => Spec = spec;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Clear() => Spec = null;
    }
}

namespace Mafi.Unity.Ports.Io
{
    public readonly record struct IoPortVisual(Tile3i Position, Direction90 Direction, IoPortShapeProto Shape, bool IsEndPort, ColorRgba Color);

    public readonly record struct ArrowSpec(IoPortType PortType);

    public readonly record struct PortHighlightSpec(ColorRgba Color, ArrowSpec Arrow, string Icon, bool Pulsing);

    public readonly record struct PortHighlightData(uint VisualId, PortHighlightSpec Spec);

    public sealed class IoPortsRenderer
    {
        public const string ICON_PORT_CAN_CONNECT = "Assets/Unity/UserInterface/Ports/CanConnect.svg";

        private readonly Dictionary<uint, IoPortVisual> m_shown = new Dictionary<uint, IoPortVisual>();
        private uint m_lastId;

        public IReadOnlyDictionary<uint, IoPortVisual> ShownPorts => m_shown;

        public uint ShowPortImmediate(IoPortVisual visual)
        {
            m_shown[++m_lastId] = visual;
            return m_lastId;
        }

        public void HidePortImmediate(uint visualId) => m_shown.Remove(visualId);

        // Nothing is drawn, so a highlight is only handed back.
        public PortHighlightData HighlightPortVisual(uint visualId, PortHighlightSpec spec) => new PortHighlightData(visualId, spec);

        public void RemovePortVisualHighlight(PortHighlightData highlight) { }
    }
}

namespace Mafi.Unity.Ui.Controllers
{
    // The build tool for transports. The host calls InputUpdate on each frame while the tool is active, and
    // OnDownKey for the down keybinding.
    public sealed class TransportBuildController
    {
        private readonly TerrainCursor m_terrainCursor;
        private readonly TerrainManager m_terrain;
        private readonly TerrainOccupancyManager m_occupancy;
        private readonly AudioSource m_downSound = new AudioSource { name = "down" };
        private readonly AudioSource m_invalidOpSound = new AudioSource { name = "invalid operation" };
        private Option<TransportProto> m_currTransportProto;
        private Vector3 m_lastMousePos;

        public TransportBuildController(TerrainCursor terrainCursor, TerrainManager terrain, TerrainOccupancyManager occupancy)
        {
            m_terrainCursor = terrainCursor;
            m_terrain = terrain;
            m_occupancy = occupancy;
        }

        public AudioSource DownSound => m_downSound;

        public AudioSource InvalidOpSound => m_invalidOpSound;

        // Where the planned transport starts: the cursor's tile at the picked height.
        public Tile3i PickedPosition { get; private set; }

        public void Activate(TransportProto proto)
        {
            m_currTransportProto = proto.CreateOption();
            m_terrainCursor.RelativeHeight = default;
            m_lastMousePos = Vector3.zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InputUpdate()
        {
            // A pick only when the mouse moved; the height keys reset m_lastMousePos to force one.
            Vector3 mouse = m_terrainCursor.Tile is Tile2i tile ? new Vector3(tile.X + 0.5f, tile.Y + 0.5f, 0f) : Vector3.zero;
            if (mouse == m_lastMousePos) return;
            m_lastMousePos = mouse;
            PickedPosition = pickAtCursorPosition();
        }

        public void OnDownKey() => transportDown();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Tile3i pickAtCursorPosition()
        {
            Tile3f position = default;
            if (!m_terrainCursor.TryComputeCurrentPosition(ref position)) return PickedPosition;
            Tile2i tile = position.Tile3i.Xy;
            HeightTilesI height = TransportHelper.GetLowestNonCollidingHeight(tile, m_terrain, m_occupancy);
            return new Tile3i(tile.X, tile.Y, height.Value + m_terrainCursor.RelativeHeight.Value);
        }

        // The game's own step: one tile down, but not below the picked height.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void transportDown()
        {
            if (m_terrainCursor.RelativeHeight.Value <= 0)
            {
                m_invalidOpSound.Play();
                return;
            }
            m_terrainCursor.RelativeHeight -= ThicknessTilesI.One;
            m_lastMousePos = Vector3.zero;
            m_downSound.Play();
        }
    }

    // The delete tool. The host calls InputUpdate on each frame while the tool is active; the stand-in deletes
    // nothing, so its update has no work of its own.
    public sealed class DeleteToolController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InputUpdate() { }
    }
}
