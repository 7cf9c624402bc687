using Mafi;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Camera;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace UndergroundPipes
{
    /// <summary>
    /// Optional left-hand readout for a clicked deep pipe: product icon and total/fill, buildings at each end, distance, rate.
    /// </summary>
    internal static class PipeInspectorPanel
    {
        /// <summary>
        /// The placeholder sprite for the end buttons, shown until LatchTo sets the real building
        /// icons.
        /// </summary>
        private const string SeedIcon = "Assets/Unity/UserInterface/General/Show128.png";

        static int    s_shownSlim    = -1;
        static string s_lengthStr    = "?";

        private static CameraController s_camera;
        private static UiRoot            s_uiRoot;
        private static ProductsSlimIdManager s_slimIds;

        private static PanelRow  s_panel;
        private static ButtonIcon s_srcBtn;    // source end: machine/store the pipe pulls from
        private static Icon       s_prodIcon;  // what's actually in the pipe
        private static ButtonIcon s_destBtn;   // destination end: machine/store the pipe feeds
        private static Label s_infoLabel;      // product + fill, same content as the cursor card
        private static Label s_flowLabel;      // distance + live flow rate
        private static Label s_storageLabel;   // source + destination buffer fill

        private static Transport     s_pipe;
        // The building at each end, remembered only so the card's own jump-button can pan to the right one.
        private static IEntity s_srcEntity;
        private static IEntity s_destEntity;
        // How many products moved, and when - sampled ~1 Hz so the readout is a rate, not a running total that the
        // player has to subtract.
        private static int   s_lastSteps;
        private static float s_lastSampleTime;
        private static int   s_ratePerSec;
        // Last text per label - Label::Value rebuilds the diff tree, so it must never run per frame.
        private static string s_lastInfo;
        private static string s_lastFlow;
        private static string s_lastStorage;
        private static bool  s_visible;
        private static bool  s_failed;
        // Last top offset actually pushed to the engine, so an unchanged value is not re-written every frame
        private static int s_appliedTop = int.MinValue;

        public static void Initialize(CameraController camera, UiRoot uiRoot, ProductsSlimIdManager slimIds)
        {
            s_camera = camera; s_uiRoot = uiRoot; s_slimIds = slimIds;
            // Hide the previous panel before dropping it.
            if (s_panel != null) { try { s_panel.SetVisible(false); } catch {} }
            // Every cached widget and string is dropped so that ensureBuilt and refresh rebuild
            // everything from scratch after a re-init.
            s_panel = null; s_srcBtn = null; s_prodIcon = null; s_destBtn = null; s_infoLabel = null; s_flowLabel = null; s_storageLabel = null;
            s_pipe = null; s_srcEntity = null; s_destEntity = null; s_shownSlim = -1; s_lengthStr = "?"; s_visible = false; s_failed = false;
            s_appliedTop = int.MinValue; s_lastInfo = null; s_lastFlow = null; s_lastStorage = null;
        }

        /// <summary>
        /// Starts the panel for the session from the game's services, apart from the hover read-out, so a
        /// clicked pipe gets its panel even when the read-out could not start.
        /// </summary>
        public static void BeginSession(DependencyResolver resolver)
        {
            try
            {
                Initialize(resolver.Resolve<CameraController>(), resolver.Resolve<UiRoot>(), resolver.Resolve<ProductsSlimIdManager>());
            }
            catch (System.Exception e)
            {
                Log.Warning("[UndergroundPipes] Pipe inspector is not available during EarlyInit: " + e.Message);
            }
        }

        /// <summary>
        /// Latch the readout onto a specific pipe and show it.
        /// </summary>
        public static void LatchTo(Transport pipe)
        {
            // ensureBuilt comes last, so the panel is never built while the inspector setting is
            // off or the pipe is not usable.
            if (!UndergroundPipeSettings.ShowInspector || pipe == null || pipe.IsDestroyed || !ensureBuilt()) return;
            // Re-clicking the visible pipe returns early; otherwise the rate sample would restart
            // and read 0 for up to a second.
            if (ReferenceEquals(pipe, s_pipe) && s_visible) return;    // keep the sampled rate across a click on the same pipe
            s_pipe = pipe;
            // The end buildings are resolved once per latch, not per tick, so a pipe re-linked
            // after the click keeps showing its old ends.
            s_srcEntity  = SurfaceRiserController.WalkToBuilding(pipe.StartInputPort, upstream: true);
            s_destEntity = SurfaceRiserController.WalkToBuilding(pipe.EndOutputPort, upstream: false);
            setIcon(s_srcBtn  != null ? s_srcBtn.Icon  : null, SurfaceRiserController.IconOf(s_srcEntity));
            setIcon(s_destBtn != null ? s_destBtn.Icon : null, SurfaceRiserController.IconOf(s_destEntity));
            // Pipe length from the trajectory.
            try { s_lengthStr = formatLength(pipe.Trajectory.TrajectoryLength.ToString()); } catch { s_lengthStr = "?"; }
            // The baseline is taken at latch time, so the first rate appears only after at least
            // one second has passed.
            s_lastSteps = safeSteps(pipe); s_lastSampleTime = Time.unscaledTime; s_ratePerSec = 0;
            // s_lastStorage is not reset here; the buffer text is compared fresh against its own
            // value.
            // int.MinValue, not -1: an empty pipe's -1 must still clear the last pipe's icon.
            s_shownSlim = int.MinValue; s_lastInfo = null; s_lastFlow = null;   // force a refresh from whatever pipe is clicked NOW
            refresh(); show(); applyPosition();
        }

        /// <summary>Round a length string to whole tiles.</summary>
        private static string formatLength(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "?";
            try
            {
                double v;
                // Commas are swapped for dots and the string is parsed with the invariant culture,
                // so "12,6" and "12.6" both round to 13.
                if (double.TryParse(raw.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out v))
                    return Mathf.RoundToInt((float)v).ToString();
            }
            catch {}
            // If the string cannot be parsed it is shown unchanged rather than as "?".
            return raw;
        }

        public static void Tick()
        {
            // The setting is polled, not evented.
            if (s_visible && !UndergroundPipeSettings.ShowInspector) hide();
            // This runs even while the panel is hidden, so a change in screen height is applied
            // before the next show.
            applyPosition();
            if (s_visible && s_pipe != null) refresh();
        }

        private static void refresh()
        {
            Transport pipe = s_pipe;
            // A pipe destroyed while latched hides the panel; s_pipe keeps its reference until the
            // next LatchTo.
            if (pipe == null || pipe.IsDestroyed) { hide(); return; }

            // ---------- what is moving right now ----------
            ProductProto product = null;
            ProductSlimId? slim = null;
            try
            {
                TransportedProductMutable? head = pipe.FirstProduct;
                if (head.HasValue && s_slimIds != null)
                {
                    slim = head.Value.SlimId;
                    ProductProto p = slim.Value.ToFullOrPhantom(s_slimIds);
                    if (p != null && !p.IsPhantom) product = p;
                }
            }
            catch {}

            // -1 stands for "no head product", matching the initial s_shownSlim so that an empty
            // pipe causes no redundant icon write.
            int iconSlim = slim.HasValue ? slim.Value.Value : -1;
            if (iconSlim != s_shownSlim)
            {
                s_shownSlim = iconSlim;
                setIcon(s_prodIcon, product);
            }

            // ---------- total stock + how full it is ----------
            int qty = 0, segments = 0;
            try
            {
                IndexableEnumerator<TransportedProductMutable> en = pipe.TransportedProducts.GetEnumerator();
                while (en.MoveNext())
                {
                    // With no head product every segment is counted; since the pipe is then
                    // normally empty, the totals stay at 0.
                    if (!slim.HasValue || en.Current.SlimId == slim.Value)
                    {
                        qty      += en.Current.QuantityValue;
                        segments += 1;
                    }
                }
            }
            catch {}

            int maxProd = 0;
            try { maxProd = pipe.Trajectory.MaxProducts; } catch {}
            int fillPct = maxProd > 0 ? Mathf.Clamp(segments * 100 / maxProd, 0, 100) : 0;

            string infoText = (product != null ? product.Strings.Name.TranslatedString : ModLang.T("(empty)"))
                            + "   x" + qty + " (" + fillPct + "%)";
            if (infoText != s_lastInfo) { s_infoLabel.Value(new LocStrFormatted(infoText)); s_lastInfo = infoText; }

            // ---------- flow rate ----------
            try
            {
                float now = Time.unscaledTime;
                float dt = now - s_lastSampleTime;
                // The rate is recomputed at most once per second and held in between. For example,
                // 30 steps over 1.5 s gives round(20) = 20/s.
                if (dt >= 1f)
                {
                    int steps = safeSteps(pipe);
                    // MovedStepsTotal is a running count, so the delta between samples is what
                    // gives the rate.
                    s_ratePerSec = dt > 0f ? Mathf.RoundToInt((steps - s_lastSteps) / dt) : 0;
                    s_lastSteps = steps; s_lastSampleTime = now;
                }
            }
            catch {}

            string flowText = s_lengthStr + " " + ModLang.T("tiles") + "   ·   " + s_ratePerSec + "/s";
            if (flowText != s_lastFlow) { s_flowLabel.Value(new LocStrFormatted(flowText)); s_lastFlow = flowText; }

            // ---------- the two buildings' buffers ----------
            string inText  = storageText(s_srcEntity);
            string outText = storageText(s_destEntity);
            string bufferText = "";
            // An end that is not a storage yields "", and its half of the line is simply left out.
            if (inText.Length > 0) bufferText += ModLang.T("in") + " " + inText;
            if (outText.Length > 0) bufferText += (bufferText.Length > 0 ? "   ->   " : "") + ModLang.T("out") + " " + outText;
            if (bufferText != s_lastStorage) { s_storageLabel.Value(new LocStrFormatted(bufferText)); s_lastStorage = bufferText; }
        }

        /// <summary>
        /// "12/240 (5%)" for a storage-type building, else "" so that end of the readout simply is not printed.
        /// Driven off the engine's own Capacity/CurrentQuantity.
        ///
        /// Machines deliberately return "": a machine's buffers are per-ingredient and do not reduce to one number.
        /// </summary>
        private static string storageText(IEntity entity)
        {
            try
            {
                StorageBase store = entity as StorageBase;
                if (store != null && !store.IsDestroyed)
                {
                    int cap = store.Capacity.Value;
                    int cur = store.CurrentQuantity.Value;
                    // The multiply is done in long so that 100 * cur cannot overflow int when a
                    // store is very large.
                    int pct = cap > 0 ? Mathf.Clamp((int)(100L * cur / cap), 0, 100) : 0;
                    return cur + "/" + cap + " (" + pct + "%)";
                }
            }
            catch {}
            return "";
        }

        /// <summary>MovedStepsTotal - the engine's own count of products that have travelled the pipe.</summary>
        private static int safeSteps(Transport pipe)
        {
            try { return pipe.MovedStepsTotal; } catch { return 0; }
        }

        private static void applyPosition()
        {
            if (s_panel == null) return;
            // Top edge 90 px above mid-screen, 8 px in from the side.
            int top;
            // Half the screen height minus 90, clamped to 0 so that a small window never gives a
            // negative top.
            try { top = Mathf.Max(0, Screen.height / 2 - 90); } catch { return; }
            if (top == s_appliedTop) return;   // already pinned here - re-writing only churns the style
            s_appliedTop = top;
            try { s_panel.AbsolutePosition(top.px(), null, null, 8.px()); }
            catch {}
        }

        /// <summary>Pan the camera to one end of the inspected pipe. A no-op until the panel has built or once that
        /// end no longer resolves - which is exactly when a plain button should fail quietly, not throw.</summary>
        private static void jumpTo(IEntity building)
        {
            try
            {
                // A building destroyed after the latch is simply ignored instead of panning to
                // where it was.
                if (building == null || building.IsDestroyed || s_camera == null) return;
                IEntityWithPosition pos = building as IEntityWithPosition;
                if (pos != null) s_camera.PanTo(pos.Position2f);
            }
            catch {}
        }

        private static void setIcon(Icon icon, IProtoWithIcon proto)
        {
            if (icon == null) return;
            try
            {
                // CreateOption is also what clears it - handing Option<> a null directly is not safe, so a source
                // that no longer resolves renders as nothing.
                icon.Value(proto != null ? proto.CreateOption() : Option<IProtoWithIcon>.None, true);
            }
            catch {}
        }

        private static void show()
        {
            if (!s_visible && s_panel != null) { try { s_panel.SetVisible(true); } catch {} s_visible = true; }
        }

        private static void hide()
        {
            if (s_visible && s_panel != null) { try { s_panel.SetVisible(false); } catch {} }
            s_visible = false;
        }

        /// <summary>
        /// Builds the panel once: end buttons and product icon in one row, then the three text lines.
        /// </summary>
        private static bool ensureBuilt()
        {
            if (s_panel != null) return true;
            // After a failed build, wait for the next Initialize.
            if (s_failed || s_uiRoot == null) return false;
            try
            {
            Px iconSize = UndergroundPipeSettings.IconSize.px();
            // Endpoint buildings and the product icon live on one line so a reader sees "In -> Pipe -> Out".
            s_srcBtn = new ButtonIcon(Button.General, SeedIcon, () => jumpTo(s_srcEntity)).IconSize(iconSize);
            s_prodIcon = new Icon().Size(iconSize).NoShrink();
            s_destBtn = new ButtonIcon(Button.General, SeedIcon, () => jumpTo(s_destEntity)).IconSize(iconSize);

            var ends = new Row(8.px()).AlignItemsCenter();
            ends.Add(s_srcBtn); ends.Add(s_prodIcon); ends.Add(s_destBtn);

            // Fixed widths so changing text does not re-flow the icon row.
            s_infoLabel = new Label(default(LocStrFormatted));
            s_infoLabel.Width(230.px()).NoShrink();
            s_flowLabel = new Label(default(LocStrFormatted));
            s_flowLabel.Width(230.px()).NoShrink();
            s_storageLabel = new Label(default(LocStrFormatted));
            s_storageLabel.Width(300.px()).NoShrink();

            var content = new Column();
            content.Add(ends); content.Add(s_infoLabel); content.Add(s_flowLabel); content.Add(s_storageLabel);

            s_panel = new PanelRow();
            s_panel.BodyAdd(content);

            // This is only the initial position; applyPosition overrides the top with a value
            // based on screen height.
            s_panel.AbsolutePosition(8.px(), null, null, 8.px());
            s_uiRoot.AddComponent(s_panel);
            // The panel is added hidden, and only show() makes it visible after the first refresh.
            s_panel.SetVisible(false);
            s_visible = false;

            return true;
            }
            catch (System.Exception ex)
            {
                Log.Warning("[UndergroundPipes] inspector panel build failed: " + ex.Message);
                s_failed = true;
                s_panel = null;
                return false;
            }
        }
    }
}
