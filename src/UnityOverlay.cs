/*
 * Draws see-through "x-ray" copies of transports wherever their routes run below the terrain, both
 * for build-tool previews and for transports already in the world. UndergroundPipeOverlay builds
 * the ghost models and zipper previews, caches their transparent materials, and keeps one state
 * object per preview visualizer. UndergroundPipeNetworkOverlay keeps a dictionary of ghosts keyed
 * by transport and reconciles it with the transports manager on each update, rebuilding a ghost
 * only when its route, port mode or color changed. The ticker refreshes the network overlay every
 * ten frames, but only when no build or delete tool has updated it in the last frame. The
 * Initialize methods must run first: without the model factory no model is created, and without
 * the managers the network updates clear or do nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Products;
using Mafi.Core.Terrain;
using Mafi.Core.Prototypes;
using Mafi.Unity;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.InputControl.Factory;
using Mafi.Unity.Ports.Io;
using Mafi.Unity.Ui.Controllers;
using Mafi.Unity.Utils;
using Mafi.Core.Ports.Io;
using UnityEngine;

namespace UndergroundPipes;

/// <summary>
/// Static helper shared by the preview path and the network overlay; the factory and highlighter it
/// uses are set once through Initialize.
/// </summary>
internal static class UndergroundPipeOverlay {
	private static readonly ColorRgba XrayHighlightColor = new ColorRgba(0x00, 0xd2, 0xff, 0xff);
	/// <summary>
	/// Weak table, so an entry does not keep its visualizer alive.
	/// </summary>
	private static readonly ConditionalWeakTable<TransportPreviewVisualizer, OverlayState> States = new ConditionalWeakTable<TransportPreviewVisualizer, OverlayState>();

	/// <summary>
	/// Strong list that ClearAll walks; createState adds to it and only ClearFor removes from it.
	/// </summary>
	private static readonly List<OverlayState> ActiveStates = new List<OverlayState>();

	public static readonly Color ValidColor = new Color(0.25f, 1f, 0.35f, 0.6f);

	public static readonly Color AtCapColor = new Color(1f, 0.72f, 0.12f, 0.6f);

	public static readonly Color InvalidColor = new Color(1f, 0.28f, 0.22f, 0.62f);

	private static LinesFactory s_linesFactory;

	private static TransportModelFactory s_transportModelFactory;

	private static ObjectHighlighter s_highlighter;

	/// <summary>
	/// Keyed by depth clamped to 1..MaxDepth, so out-of-range depths share the end materials.
	/// </summary>
	private static readonly Dictionary<int, Material> s_xrayMaterialsByDepth = new Dictionary<int, Material>();

	/// <summary>
	/// Keyed by packed RGB only: alpha is not part of the key, so the first material made for an
	/// RGB value is reused whatever its alpha.
	/// </summary>
	private static readonly Dictionary<int, Material> s_xrayMaterialsByColor = new Dictionary<int, Material>();

	public static void Initialize(LinesFactory linesFactory) {
		s_linesFactory = linesFactory;
	}

	/// <summary>
	/// Without the model factory, CreateXrayModel returns null and no ghost is drawn.
	/// </summary>
	public static void Initialize(TransportModelFactory transportModelFactory, ObjectHighlighter highlighter) {
		s_transportModelFactory = transportModelFactory;
		s_highlighter = highlighter;
	}

	/// <summary>
	/// Rebuilds every x-ray object for one visualizer from the current preview spec, and destroys
	/// whatever that visualizer showed before.
	/// </summary>
	public static void ShowFor(TransportPreviewVisualizer visualizer, TransportPreviewSpec previewSpec, TransportPreviewManager previewManager) {
		if (!UndergroundPipeSettings.ShowUndergroundPipes) {
			ClearFor(visualizer);
			return;
		}
		TerrainManager terrain = previewManager.TerrainManager;
		List<GameObject> models = new List<GameObject>();
		List<LayoutEntityPreview> zipperPreviews = new List<LayoutEntityPreview>();
		Color okColor = ValidColor;
		// A valid route that reaches the depth cap is tinted amber, not green; for example, with
		// MaxDepth 5, a route whose deepest buried point is 5 gets AtCapColor.
		if (previewSpec.OkTraj.HasValue && UndergroundPipeRules.GetMaxBuriedDepth(previewSpec.OkTraj.Value, terrain) >= UndergroundPipeSettings.MaxDepth) {
			okColor = AtCapColor;
		}
		// The color passed here is always okColor, so preview routes never use the depth-based
		// colors.
		addXrayModels(previewSpec.OkTraj, terrain, "Underground pipe route preview", models, (okColor == AtCapColor) ? new Color?(AtCapColor) : new Color?(ValidColor));
		addXrayModels(previewSpec.ErrTraj, terrain, "Underground pipe route error preview", models, InvalidColor);
		addXrayModels(previewSpec.HighlightTraj, terrain, "Underground pipe route highlight preview", models, ValidColor);
		addZipperPreview(previewSpec.MiniZipAtStart, terrain, previewManager.EntityPreviewManager, zipperPreviews);
		addZipperPreview(previewSpec.MiniZipAtEnd, terrain, previewManager.EntityPreviewManager, zipperPreviews);
		// When nothing is buried the state is released rather than kept empty.
		if (models.Count == 0 && zipperPreviews.Count == 0) {
			ClearFor(visualizer);
			return;
		}
		// The state is tied weakly to the visualizer, but ActiveStates holds it strongly so
		// ClearAll can still reach it, until ClearFor releases it.
		States.GetValue(visualizer, (TransportPreviewVisualizer _) => createState()).SetXrayObjects(models, zipperPreviews);
	}

	/// <summary>
	/// Destroys this visualizer's objects and drops its state from both collections.
	/// </summary>
	public static void ClearFor(TransportPreviewVisualizer visualizer) {
		if (States.TryGetValue(visualizer, out OverlayState overlayState)) {
			overlayState.Clear();
			// The cleared state holds nothing, so it is released; the next ShowFor makes a new one.
			States.Remove(visualizer);
			ActiveStates.Remove(overlayState);
		}
	}

	/// <summary>
	/// Destroys the objects of every live state but leaves the states registered, so a later
	/// ShowFor reuses them.
	/// </summary>
	public static void ClearAll() {
		foreach (OverlayState state in ActiveStates) {
			state.Clear();
		}
	}

	/// <summary>
	/// Each buried stretch gets its own model, colored by its own deepest point unless a color
	/// override is given.
	/// </summary>
	public static List<GameObject> CreateXrayModels(TransportTrajectory trajectory, TerrainManager terrain, string name, Color? overrideColor = null) {
		List<GameObject> list = new List<GameObject>();
		List<TransportTrajectory> list2 = UndergroundPipeRules.CreateBuriedSubTrajectories(trajectory, terrain);
		foreach (TransportTrajectory item in list2) {
			int maxBuriedDepth = UndergroundPipeRules.GetMaxBuriedDepth(item, terrain);
			GameObject gameObject = CreateXrayModel(item, name, maxBuriedDepth, overrideColor);
			if (gameObject != null) {
				list.Add(gameObject);
			}
		}
		// If splitting yields no model even though the route is buried somewhere, the whole route
		// is drawn as one model at its overall maximum depth.
		if (list.Count == 0 && UndergroundPipeRules.HasBuriedSection(trajectory, terrain)) {
			int maxBuriedDepth2 = UndergroundPipeRules.GetMaxBuriedDepth(trajectory, terrain);
			GameObject gameObject2 = CreateXrayModel(trajectory, name, maxBuriedDepth2, overrideColor);
			if (gameObject2 != null) {
				list.Add(gameObject2);
			}
		}
		return list;
	}

	/// <summary>
	/// Adds nothing for an absent trajectory or one with no buried section.
	/// </summary>
	private static void addXrayModels(Option<TransportTrajectory> trajectoryMaybe, TerrainManager terrain, string name, List<GameObject> models, Color? overrideColor = null) {
		if (trajectoryMaybe.IsNone || !UndergroundPipeRules.HasBuriedSection(trajectoryMaybe.Value, terrain)) {
			return;
		}
		models.AddRange(CreateXrayModels(trajectoryMaybe.Value, terrain, name, overrideColor));
	}

	/// <summary>
	/// Shows a mini zipper only when the result is valid and its tile is buried, and gives it the
	/// x-ray material and a highlight.
	/// </summary>
	private static void addZipperPreview(MiniZipperAtResult zipper, TerrainManager terrain, LayoutEntityPreviewManager previewManager, List<LayoutEntityPreview> previews) {
		if (!zipper.IsValid || !UndergroundPipeRules.IsBuried(zipper.Position, terrain)) {
			return;
		}
		LayoutEntityPreview layoutEntityPreview = previewManager.CreatePreview(zipper.ZipperProto, EntityPlacementPhase.FinalPreview, new TileTransform(zipper.Position, default(Rotation90), false), true, true, false, false, null, true, false);
		// A preview without a game object is returned to the pool at once, so it is never left
		// behind.
		if (layoutEntityPreview?.EntityPreviewGameObject == null) {
			layoutEntityPreview?.DestroyAndReturnToPool();
			return;
		}
		GameObject entityPreviewGameObject = layoutEntityPreview.EntityPreviewGameObject;
		entityPreviewGameObject.name = "Underground pipe zipper preview";
		applyXrayMaterial(entityPreviewGameObject);
		setLayerRecursive(entityPreviewGameObject, Layer.Default.ToId());
		s_highlighter?.Highlight(entityPreviewGameObject, XrayHighlightColor);
		previews.Add(layoutEntityPreview);
	}

	/// <summary>
	/// An override color wins over depth; the default depth 1 gives the shallowest color.
	/// </summary>
	public static GameObject CreateXrayModel(TransportTrajectory trajectory, string name, int depth = 1, Color? overrideColor = null) {
		if (s_transportModelFactory == null) {
			return null;
		}
		Material material = (overrideColor.HasValue ? getXrayMaterialForColor(overrideColor.Value) : getXrayMaterialForDepth(depth));
		GameObject gameObject = s_transportModelFactory.CreateModel(trajectory, true, true, true, material);
		if (gameObject == null) {
			return null;
		}
		gameObject.name = name;
		setLayerRecursive(gameObject, Layer.Default.ToId());
		return gameObject;
	}

	/// <summary>
	/// Unity's Object.Destroy is deferred to the end of the current frame, so the object can still
	/// be seen until then.
	/// </summary>
	public static void DestroyXrayModel(GameObject model) {
		if (model == null) {
			return;
		}
		s_highlighter?.RemoveAllHighlights(model);
		UnityEngine.Object.Destroy(model);
	}

	/// <summary>
	/// The list is emptied so its owner no longer holds destroyed objects.
	/// </summary>
	public static void DestroyXrayModels(List<GameObject> models) {
		if (models == null) {
			return;
		}
		foreach (GameObject model in models) {
			DestroyXrayModel(model);
		}
		models.Clear();
	}

	/// <summary>
	/// Pooled previews go back to the pool instead of being destroyed.
	/// </summary>
	private static void DestroyZipperPreviews(List<LayoutEntityPreview> previews) {
		if (previews == null) {
			return;
		}
		foreach (LayoutEntityPreview preview in previews) {
			if (preview?.EntityPreviewGameObject != null) {
				s_highlighter?.RemoveAllHighlights(preview.EntityPreviewGameObject);
			}
			preview?.DestroyAndReturnToPool();
		}
		previews.Clear();
	}

	/// <summary>
	/// Registers the new state so ClearAll can reach it.
	/// </summary>
	private static OverlayState createState() {
		OverlayState overlayState = new OverlayState();
		ActiveStates.Add(overlayState);
		return overlayState;
	}

	/// <summary>
	/// Every material slot on every renderer, inactive children included, gets the depth-1
	/// material. The array is edited and assigned back because Unity's sharedMaterials getter
	/// returns a copy.
	/// </summary>
	private static void applyXrayMaterial(GameObject go) {
		Material xrayMaterialForDepth = getXrayMaterialForDepth(1);
		if (xrayMaterialForDepth == null) {
			return;
		}
		Renderer[] componentsInChildren = go.GetComponentsInChildren<Renderer>(includeInactive: true);
		foreach (Renderer renderer in componentsInChildren) {
			Material[] sharedMaterials = renderer.sharedMaterials;
			for (int j = 0; j < sharedMaterials.Length; j++) {
				sharedMaterials[j] = xrayMaterialForDepth;
			}
			renderer.sharedMaterials = sharedMaterials;
		}
	}

	/// <summary>
	/// Interpolates from the shallow to the deep color. With MaxDepth 5 the divisor is 4, so depth
	/// 3 gives (3-1)/4 = 0.5, halfway; depth 0 clamps to 1 and gives the shallow color. Alpha comes
	/// from the settings, not from either color.
	/// </summary>
	public static Color DepthColor(int depth) {
		int num = Mathf.Max(1, UndergroundPipeSettings.MaxDepth - 1);
		float num2 = (float)(Mathf.Clamp(depth, 1, UndergroundPipeSettings.MaxDepth) - 1) / (float)num;
		Color result = Color.Lerp(UndergroundPipeSettings.ColorShallow, UndergroundPipeSettings.ColorDeep, num2);
		result.a = UndergroundPipeSettings.OverlayAlpha;
		return result;
	}

	/// Forget cached materials.
	public static void ClearMaterialCache() {
		// Cached depth materials keep the DepthColor they were made with, so changes to the color
		// settings or MaxDepth only show once the cache is cleared. The materials are only dropped
		// here, not destroyed.
		s_xrayMaterialsByDepth.Clear();
		s_xrayMaterialsByColor.Clear();
	}

	/// <summary>
	/// The value != null test also rejects a material Unity has destroyed, which then compares
	/// equal to null and is rebuilt.
	/// </summary>
	private static Material getXrayMaterialForDepth(int depth) {
		int num = Mathf.Clamp(depth, 1, UndergroundPipeSettings.MaxDepth);
		if (s_xrayMaterialsByDepth.TryGetValue(num, out var value) && value != null) {
			return value;
		}
		Material material = createXrayMaterial(DepthColor(num));
		if (material != null) {
			s_xrayMaterialsByDepth[num] = material;
		}
		return material;
	}

	private static Material getXrayMaterialForColor(Color c) {
		// Packs RGB into 24 bits; for ValidColor, 0.25, 1 and 0.35 truncate to 63, 255 and 89,
		// giving (63<<16)|(255<<8)|89.
		int key = ((int)(c.r * 255f) << 16) | ((int)(c.g * 255f) << 8) | (int)(c.b * 255f);
		if (s_xrayMaterialsByColor.TryGetValue(key, out var value) && value != null) {
			return value;
		}
		Material material = createXrayMaterial(c);
		if (material != null) {
			s_xrayMaterialsByColor[key] = material;
		}
		return material;
	}

	/// <summary>
	/// Returns the tint for the product currently being moved through this transport,
	/// or null if no product is on it (so the default depth color is used).
	/// </summary>
	public static Color? ProductColor(Transport transport) {
		// Only the first product on the transport decides the tint.
		TransportedProductMutable? firstProduct = transport?.FirstProduct;
		var slimIds = UndergroundPipeServices.ProductsSlimIds;
		if (firstProduct == null || slimIds == null) {
			return null;
		}
		var product = firstProduct.Value.SlimId.ToFullOrPhantom(slimIds);
		if (product == null || product.IsPhantom) {
			return null;
		}
		// Byte channels are scaled to 0..1, and the overlay alpha replaces the product's own
		// alpha.
		ColorRgba color = product.Graphics.Color;
		return new Color(color.R / 255f, color.G / 255f, color.B / 255f, UndergroundPipeSettings.OverlayAlpha);
	}

	private static Material createXrayMaterial(Color fill) {
		// Tries the shaders in order; if none is found, null is returned and nothing is cached, so
		// the next call tries again.
		Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
		if (shader == null) {
			return null;
		}
		// Render queue 5000 is Unity's maximum, so these ghosts draw after all other geometry.
		Material material = new Material(shader) {
			name = "UndergroundPipes XRay",
			color = fill,
			renderQueue = 5000
		};
		// Both color property names are set when present, so whichever fallback shader was found
		// picks up the fill.
		if (material.HasProperty("_Color")) {
			material.SetColor("_Color", fill);
		}
		if (material.HasProperty("_BaseColor")) {
			material.SetColor("_BaseColor", fill);
		}
		material.SetOverrideTag("RenderType", "Transparent");
		// 5 and 10 are Unity's BlendMode SrcAlpha and OneMinusSrcAlpha (ordinary alpha blending);
		// ZWrite 0 and ZTest 8 (CompareFunction.Always) let the ghost show through the terrain
		// without hiding anything behind it.
		material.SetInt("_SrcBlend", 5);
		material.SetInt("_DstBlend", 10);
		material.SetInt("_ZWrite", 0);
		material.SetInt("_ZTest", 8);
		material.EnableKeyword("_ALPHABLEND_ON");
		return material;
	}

	/// <summary>
	/// Sets the layer on the whole hierarchy, depth first.
	/// </summary>
	private static void setLayerRecursive(GameObject go, int layer) {
		go.layer = layer;
		for (int i = 0; i < go.transform.childCount; i++) {
			setLayerRecursive(go.transform.GetChild(i).gameObject, layer);
		}
	}

	/// <summary>
	/// Owns the x-ray models and zipper previews shown for one visualizer.
	/// </summary>
	private sealed class OverlayState {
		private readonly List<GameObject> m_xrayModels = new List<GameObject>();

		private readonly List<LayoutEntityPreview> m_zipperPreviews = new List<LayoutEntityPreview>();

		public void Clear() {
			ClearXrayModels();
			ClearZipperPreviews();
		}

		/// <summary>
		/// Destroys the previous objects first, then copies the given lists' contents; the caller's
		/// lists are not kept.
		/// </summary>
		public void SetXrayObjects(List<GameObject> models, List<LayoutEntityPreview> zipperPreviews) {
			Clear();
			if (models != null) {
				m_xrayModels.AddRange(models);
			}
			if (zipperPreviews != null) {
				m_zipperPreviews.AddRange(zipperPreviews);
			}
		}

		public void ClearXrayModels() {
			DestroyXrayModels(m_xrayModels);
		}

		public void ClearZipperPreviews() {
			DestroyZipperPreviews(m_zipperPreviews);
		}
	}
}

/// <summary>
/// Draws the "x-ray" view of transports that run underground - both the ones being
/// built (build-tool preview) and the ones already in the world.
/// </summary>
internal static class UndergroundPipeNetworkOverlay {

	/// <summary>
	/// Records what a ghost was built from, so update can tell when it must be rebuilt.
	/// </summary>
	private readonly struct TransportGhost {
		public readonly TransportTrajectory Trajectory;

		public readonly bool HasPorts;

		public readonly Color? Color;

		public readonly List<GameObject> Models;

		public readonly PortGhost StartPort;

		public readonly PortGhost EndPort;

		public TransportGhost(TransportTrajectory trajectory, bool hasPorts, Color? color, List<GameObject> models, PortGhost startPort, PortGhost endPort) {
			Trajectory = trajectory;
			HasPorts = hasPorts;
			Color = color;
			Models = models;
			StartPort = startPort;
			EndPort = endPort;
		}
	}

	/// <summary>
	/// A default PortGhost has VisualId 0 and counts as "no port visual".
	/// </summary>
	private readonly struct PortGhost {
		public readonly uint VisualId;

		public readonly PortHighlightData Highlight;

		public bool IsValid {
			get {
				return VisualId != 0;
			}
		}

		public PortGhost(uint visualId, PortHighlightData highlight) {
			VisualId = visualId;
			Highlight = highlight;
		}
	}

	private static readonly ColorRgba PortColor = new ColorRgba(0, 0xDC, 0xFF, 192);

	/// <summary>
	/// Harmony field reference to the build controller's private field holding the selected
	/// transport prototype.
	/// </summary>
	private static readonly AccessTools.FieldRef<TransportBuildController, Option<TransportProto>> CurrentProto = AccessTools.FieldRefAccess<TransportBuildController, Option<TransportProto>>("m_currTransportProto");

	/// <summary>
	/// Ghosts live from one update to the next; Seen collects the transports found in the current
	/// update, and any ghost not in it is removed.
	/// </summary>
	private static readonly Dictionary<Transport, TransportGhost> Ghosts = new Dictionary<Transport, TransportGhost>();

	private static readonly HashSet<Transport> Seen = new HashSet<Transport>();

	/// <summary>
	/// Reused snapshot of the transports, so the dictionaries can change while it is walked.
	/// </summary>
	private static readonly List<Transport> TransportsBuffer = new List<Transport>();

	/// <summary>
	/// Starts far in the past, so no tool counts as active before the first interactive update.
	/// </summary>
	private static int s_lastInteractiveFrame = -1000;

	private static Mafi.Core.Factory.Transports.TransportsManager s_transportsManager;

	private static TerrainManager s_terrainManager;

	private static IoPortsRenderer s_portsRenderer;

	private static readonly Color HighlightRunColor = new Color(1f, 0.95f, 0.3f, 0.85f);

	/// <summary>
	/// True on the frame of an interactive update and the frame after; an update at frame 100
	/// counts at 101 (difference 1) but not at 102.
	/// </summary>
	public static bool IsInteractiveToolActive => Time.frameCount - s_lastInteractiveFrame <= 1;

	/// <summary>
	/// The transport set here is drawn in HighlightRunColor, ahead of any product color.
	/// </summary>
	public static Transport HighlightedTransport { get; set; }

	/// <summary>
	/// The other two overloads set the same fields in parts.
	/// </summary>
	public static void Initialize(Mafi.Core.Factory.Transports.TransportsManager transportsManager, TerrainManager terrainManager, IoPortsRenderer portsRenderer) {
		s_transportsManager = transportsManager;
		s_terrainManager = terrainManager;
		s_portsRenderer = portsRenderer;
	}

	public static void Initialize(Mafi.Core.Factory.Transports.TransportsManager transportsManager, TerrainManager terrainManager) {
		s_transportsManager = transportsManager;
		s_terrainManager = terrainManager;
	}

	public static void Initialize(IoPortsRenderer portsRenderer) {
		s_portsRenderer = portsRenderer;
	}

	/// <summary>
	/// Called by the build tool: only buried transports with the same port shape as the selected
	/// prototype are shown, with their open buried ports.
	/// </summary>
	public static void Update(TransportBuildController controller) {
		s_lastInteractiveFrame = Time.frameCount;
		if (!UndergroundPipeSettings.ShowUndergroundPipes) {
			Clear();
			return;
		}
		Option<TransportProto> currProto = CurrentProto(controller);
		// With no prototype selected nothing is cleared and, in update, no shape filter applies.
		if ((currProto.HasValue && !currProto.Value.CanBeBuried) || s_transportsManager == null || s_terrainManager == null) {
			Clear();
		} else {
			update(currentProto: currProto, filterByCurrentProto: true, showPorts: true);
		}
	}

	/// <summary>
	/// The delete tool shows every buried transport but no port markers.
	/// </summary>
	public static void UpdateForDeleteTool() {
		s_lastInteractiveFrame = Time.frameCount;
		if (!UndergroundPipeSettings.ShowUndergroundPipes || s_transportsManager == null || s_terrainManager == null) {
			Clear();
		} else {
			update(Option<TransportProto>.None, filterByCurrentProto: false, showPorts: false);
		}
	}

	/// <summary>
	/// Gives way to the interactive tools, so the tool updates and this background refresh do not
	/// each rebuild the ghosts with different port settings.
	/// </summary>
	public static void UpdatePersistent() {
		if (Time.frameCount - s_lastInteractiveFrame <= 1) {
			return;
		}
		if (!UndergroundPipeSettings.ShowUndergroundPipes || s_transportsManager == null || s_terrainManager == null) {
			return;
		}
		update(Option<TransportProto>.None, filterByCurrentProto: false, showPorts: false);
	}

	private static void update(Option<TransportProto> currentProto, bool filterByCurrentProto, bool showPorts) {
		Seen.Clear();
		TransportsBuffer.Clear();
		// If copying the transports throws, the update is abandoned and the existing ghosts stay
		// as they were.
		try {
			TransportsBuffer.AddRange(s_transportsManager.Transports);
		} catch {
			return;
		}
		foreach (Transport item in TransportsBuffer) {
			// Skips destroyed transports, prototypes that cannot be buried, other port shapes when
			// filtering, and routes with no buried section.
			if (item == null || item.IsDestroyed || !item.Prototype.CanBeBuried || (filterByCurrentProto && currentProto.HasValue && item.Prototype.PortsShape != currentProto.Value.PortsShape) || !UndergroundPipeRules.HasBuriedSection(item.Trajectory, s_terrainManager)) {
				continue;
			}
			Seen.Add(item);
			Color? color;
			// Color priority: the highlighted run, then the product color if enabled, else null,
			// which means per-depth colors.
			if (HighlightedTransport != null && item == HighlightedTransport) {
				color = HighlightRunColor;
			}
			else if (UndergroundPipeSettings.ColorByProduct) {
				color = UndergroundPipeOverlay.ProductColor(item);
			}
			else {
				color = null;
			}
			// A ghost whose route, port mode or color changed is destroyed so the next step builds
			// it again.
			if (Ghosts.TryGetValue(item, out var value) && (value.Trajectory != item.Trajectory || value.HasPorts != showPorts || value.Color != color)) {
				removeGhost(item);
			}
			if (!Ghosts.ContainsKey(item)) {
				List<GameObject> models = UndergroundPipeOverlay.CreateXrayModels(item.Trajectory, s_terrainManager, "Underground pipe " + item.Id.ToString(), color);
				// Port visuals are made only when showPorts is set; otherwise both stay default,
				// meaning none.
				Ghosts.Add(item, new TransportGhost(item.Trajectory, showPorts, color, models, (!showPorts) ? default(PortGhost) : createPortVisual(item.StartInputPort), (!showPorts) ? default(PortGhost) : createPortVisual(item.EndOutputPort)));
			}
		}
		// Keys are copied first because removeGhost changes the dictionary.
		foreach (Transport key in Enumerable.ToArray(Ghosts.Keys)) {
			if (!Seen.Contains(key)) {
				removeGhost(key);
			}
		}
	}

	public static void Clear() {
		foreach (Transport transport in Enumerable.ToArray(Ghosts.Keys)) {
			removeGhost(transport);
		}
		Seen.Clear();
	}

	private static PortGhost createPortVisual(IoPort port) {
		// Marks only ports that are unconnected and sit on a buried tile.
		if (s_portsRenderer == null || s_terrainManager == null || port == null || port.IsConnected || !UndergroundPipeRules.IsBuried(port.Position, s_terrainManager)) {
			return default(PortGhost);
		}
		// The visual id and the highlight data are both kept, because removal needs each of them.
		uint num = s_portsRenderer.ShowPortImmediate(new IoPortVisual(port.Position, port.Direction, port.ShapePrototype, port.IsEndPort, PortColor));
		Mafi.Unity.Ports.Io.PortHighlightData highlight = s_portsRenderer.HighlightPortVisual(num, new PortHighlightSpec(PortColor, new ArrowSpec(port.Type), IoPortsRenderer.ICON_PORT_CAN_CONNECT, false));
		return new PortGhost(num, highlight);
	}

	private static void removeGhost(Transport transport) {
		if (!Ghosts.TryGetValue(transport, out var value)) {
			return;
		}
		// Models and both port visuals go before the entry is removed, so no visual is left
		// unowned.
		UndergroundPipeOverlay.DestroyXrayModels(value.Models);
		destroyPortVisual(value.StartPort);
		destroyPortVisual(value.EndPort);
		Ghosts.Remove(transport);
	}

	private static void destroyPortVisual(PortGhost ghost) {
		// The highlight is removed before the port visual itself is hidden.
		if (ghost.IsValid && s_portsRenderer != null) {
			s_portsRenderer.RemovePortVisualHighlight(ghost.Highlight);
			s_portsRenderer.HidePortImmediate(ghost.VisualId);
		}
	}
}

// Keeps the overlay going: ticks its helpers every frame and refreshes the
// underground-transport ghosts every few frames.
internal sealed class UndergroundPipeOverlayTicker : MonoBehaviour {
	/// <summary>
	/// The persistent refresh runs once every 10 frames.
	/// </summary>
	private const int UpdateEveryFrames = 10;

	private static UndergroundPipeOverlayTicker s_instance;

	private int m_frameCounter;

	/// <summary>
	/// Creates one hidden object that survives scene loads; Unity's null check also catches an
	/// instance that has been destroyed.
	/// </summary>
	public static void EnsureExists() {
		if (!(s_instance != null)) {
			GameObject gameObject = new GameObject("UndergroundPipesOverlayTicker");
			gameObject.hideFlags = HideFlags.HideAndDontSave;
			UnityEngine.Object.DontDestroyOnLoad(gameObject);
			s_instance = gameObject.AddComponent<UndergroundPipeOverlayTicker>();
		}
	}

	private void Update() {
		// Each call has its own try-catch, so one failing helper does not stop the others or the
		// refresh.
		try { SurfaceRiserController.Tick(); } catch {}
		try { PipeInspectorPanel.Tick(); } catch {}
		try { ModSettingsHud.EnsureBuilt(); } catch {}
		// The counter reaches 10 on every tenth frame and then resets to 0.
		if (++m_frameCounter >= UpdateEveryFrames) {
			m_frameCounter = 0;
			try { UndergroundPipeNetworkOverlay.UpdatePersistent(); } catch {}
		}
	}
}
