using System.Collections.Generic;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Collections.ReadonlyCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Camera;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;

namespace UndergroundPipes
{
    /// <summary>
    /// Shows a cursor-following readout - product icon, amount and how full the deep pipe is - when
    /// the mouse is over an underground-capable pipe.
    ///
    /// Hit test: instead of walking outward from the cursor, we start at the cursor tile, drop vertically
    /// by ProbeDrop and ask the occupancy manager for a Transport whose range covers that Z within ProbeBand.
    /// The card is shown only while that pipe holds a known product.
    /// </summary>
    internal static class SurfaceRiserController
    {
        private static readonly ThicknessTilesI ProbeDrop = new ThicknessTilesI(-3);
        private static readonly ThicknessTilesI ProbeBand = new ThicknessTilesI(6);

        private static TerrainCursor               s_cursor;
        private static TerrainOccupancyManager     s_occupancy;
        private static ProductsSlimIdManager       s_slimIds;
        private static TerrainManager              s_terrain;
        private static CameraController            s_camera;
        private static UiRoot                      s_uiRoot;
        private static ShortcutsManager            s_shortcuts;

        private static CursorFollowPanel s_panel;
        private static Icon              s_srcIcon;
        private static Icon              s_icon;
        private static Icon              s_destIcon;
        private static Label             s_label;

        /// <summary>Last label string - avoids hammering the UI diff every frame.</summary>
        private static string s_lastNumbers;
        private static int    s_shownSlim     = -1;
        private static Transport s_iconPipe;
        private static bool  s_visible;

        public static void Initialize(TerrainCursor cursor, TerrainOccupancyManager occupancy,
                                      ProductsSlimIdManager slimIds, TerrainManager terrain, CameraController camera,
                                      UiRoot uiRoot, ShortcutsManager shortcuts)
        {
            // Rebuild cleanly on manager re-init.
            if (s_panel != null) { try { s_panel.Hide(); } catch {} s_panel = null; s_icon = null; s_label = null; }
            s_cursor = cursor; s_occupancy = occupancy; s_slimIds = slimIds; s_terrain = terrain;
            s_camera = camera; s_uiRoot = uiRoot; s_shortcuts = shortcuts;
            s_visible = false; s_shownSlim = -1;
            PipeInspectorPanel.Initialize(camera, uiRoot, slimIds);
        }

        public static void Tick()
        {
            if (s_cursor == null || s_occupancy == null || s_camera == null || s_uiRoot == null) return;

            // ---------- hit test: the burial probe ----------
            Transport hostPipe = null;
            ProductProto product = null;
            ProductSlimId slimId = default(ProductSlimId);
            bool hasProduct = false;
            Tile3f pos = default(Tile3f);

            if (!UndergroundPipeNetworkOverlay.IsInteractiveToolActive &&
                s_cursor.TryComputeCurrentPosition(ref pos) && s_terrain != null &&
                s_terrain.IsValidCoord(pos.Tile3i.Xy))
            {
                // The probe sits three tiles below the cursor tile and searches a six-tile band,
                // so a pipe buried a few tiles down is still hit even though the cursor rests on
                // the surface.
                Tile3i probe = pos.Tile3i + ProbeDrop;
                // On a miss the out parameter may still hold something, so hostPipe is reset to
                // null in the else branch below; later code treats null as "nothing hovered".
                if (s_occupancy.TryGetOccupyingEntityInRange<Transport>(probe, ProbeBand, ref hostPipe, null) &&
                    hostPipe != null && !hostPipe.IsDestroyed &&
                    hostPipe.Prototype != null && hostPipe.Prototype.CanBeBuried)
                {
                    // Only the head product is read: its slim id decides both the icon and which
                    // segments are counted below.
                    TransportedProductMutable? head = hostPipe.FirstProduct;
                    if (head.HasValue)
                    {
                        slimId = head.Value.SlimId;
                        product = slimId.ToFullOrPhantom(s_slimIds);
                        // A phantom product counts as unknown, and the card stays hidden for it.
                        hasProduct = product != null && !product.IsPhantom;
                    }
                }
                else hostPipe = null;
            }

            // ---------- visibility ----------
            // Shown only for a deep pipe that holds a known product.
            if (!UndergroundPipeSettings.ShowUndergroundPipes ||
                !UndergroundPipeSettings.ShowReadout ||
                !hasProduct)
            { hide(); return; }

            ensurePanel();
            if (s_panel == null) return;

            // Product icon is static per pipe - just set it when the pipe (or its head product) changes.
            if (s_shownSlim != slimId.Value)
            {
                IProtoWithIcon ip = product;
                s_icon.Value(ip.CreateOption(), true);
                s_shownSlim = slimId.Value;
            }

            // Only segments matching the head product are summed, so a pipe that is switching
            // products shows just the leading one.
            int totalQty = 0, segCount = 0;
            IndexableEnumerator<TransportedProductMutable> en = hostPipe.TransportedProducts.GetEnumerator();
            while (en.MoveNext())
                if (en.Current.SlimId == slimId) { totalQty += en.Current.QuantityValue; segCount++; }

            // Capacity comes from the pipe's trajectory.
            int maxProd = hostPipe.Trajectory.MaxProducts;
            // Fill is segments over trajectory capacity, not quantity. For example, 12 segments in
            // a pipe with MaxProducts 48 gives 12 * 100 / 48 = 25%. Integer division rounds down,
            // and the clamp caps any overshoot at 100.
            int fillPct = maxProd > 0 ? Mathf.Clamp(segCount * 100 / maxProd, 0, 100) : 0;

            // The label is built before the comparison, so the UI is only touched when the visible
            // text actually differs.
            string newText = "x" + totalQty + "   " + fillPct + "%";
            if (newText != s_lastNumbers)
            {
                // Amount + how full the deep pipe is.
                s_label.Value(new LocStrFormatted(newText));
                s_lastNumbers = newText;
            }

            // ---------- the two buildings at the ends ----------
            //
            // The pipe's own ports are pipe sockets, so the buildings have to be walked out. This is only redone
            // when the hovered pipe changes, and it is skipped outright while the setting is off.
            if (UndergroundPipeSettings.ShowBuildingIcons)
            {
                // Visibility is re-asserted every tick so that switching the setting back on
                // restores icons that were hidden while it was off.
                try { s_srcIcon?.SetVisible(true); s_destIcon?.SetVisible(true); } catch {}

                // The port walk runs once per hovered pipe. Clearing s_iconPipe when the setting
                // is off or the card hides forces a fresh walk the next time.
                if (!ReferenceEquals(s_iconPipe, hostPipe))
                {
                    s_iconPipe = hostPipe;
                    setBuildingIcon(s_srcIcon,  IconOf(WalkToBuilding(hostPipe.StartInputPort, true)));
                    setBuildingIcon(s_destIcon, IconOf(WalkToBuilding(hostPipe.EndOutputPort, false)));
                }
            }
            else
            {
                try { s_srcIcon?.SetVisible(false); s_destIcon?.SetVisible(false); } catch {}
                s_iconPipe = null;
            }

            // Re-sent every tick; hide() clears it when nothing is hovered.
            UndergroundPipeNetworkOverlay.HighlightedTransport = hostPipe;

            // The s_visible flag avoids calling Show on every frame.
            if (!s_visible) { s_panel.Show(); s_visible = true; }
        }

        private static void ensurePanel()
        {
            if (s_panel != null) return;
            try
            {
                // If construction throws anywhere below, the catch nulls the fields so that
                // ensurePanel retries on the next tick.
                s_panel = new CursorFollowPanel(s_camera, s_uiRoot);

                Px iconSize = UndergroundPipeSettings.IconSize.px();
                // Buildings flank the product icon: source on the left, destination on the right. NoShrink each so
                // the panel's re-measure does not collapse them.
                s_srcIcon = new Icon().Size(iconSize).NoShrink();
                s_icon    = new Icon().Size(iconSize).NoShrink();
                s_destIcon = new Icon().Size(iconSize).NoShrink();
                s_label   = new Label(default(LocStrFormatted));   // numbers only
                // Fixed width so changing numbers do not shift the icons.
                s_label.Width(96.px()).NoShrink();

                var row = new Row(6.px()).AlignItemsCenter();
                row.Add(s_srcIcon); row.Add(s_icon); row.Add(s_label); row.Add(s_destIcon);

                s_panel.BodyAdd(row);
                // The panel starts hidden; Tick shows it only after the first contents are set.
                s_panel.Hide(); s_visible = false;
                // These are reset so the first Tick on a new panel always writes the icon and
                // label.
                s_shownSlim = -1;
                s_lastNumbers = null;
            }
            catch
            {
                // Never leave a half-built panel in the field; the next tick tries again.
                s_panel = null; s_icon = null; s_label = null;
            }
        }

        // =====================================================================================================
        // Building resolution - walk the pipe ends to the machine/storage block at each stop
        // =====================================================================================================

        /// <summary>
        /// The building a deep pipe actually talks to - walking back/forward through any chain of transport links
        /// until something that is a storage or a machine. That is "what was that ore mined from / what is it
        /// going into", not the pipe's own port owner.
        /// </summary>
        internal static IEntity WalkToBuilding(IoPort startPort, bool upstream)
        {
            // The returned entity can be null, in which case IconOf yields null and the icon is
            // cleared.
            if (startPort == null || !startPort.IsConnected) return null;

            // Entity ids already visited: the first owner met twice is returned as the result,
            // which stops a circular transport chain from looping forever.
            var seen = new HashSet<EntityId>();
            IoPort walking = startPort;

            while (walking != null && walking.IsConnected)
            {
                // The owner of the port on the far side of this connection is the next entity
                // examined.
                IoPort connected = walking.ConnectedPort.Value;
                IEntityWithPorts owner = connected != null ? connected.OwnerEntity : null;
                if (owner == null) return null;
                if (!seen.Add(owner.Id)) return owner;   // loop guard

                // Anything that is not transport ends the walk: a machine is the miner / the plant, a storage is
                // the stockpile being filled or drained.
                if (!isTransit(owner)) return owner;

                // Walking upstream leaves each transit entity through an input; walking downstream
                // leaves through an output.
                IoPortType wantType = upstream ? IoPortType.Input : IoPortType.Output;
                IoPort exit = pickExitPort(owner, connected, wantType);
                if (exit == null || !exit.IsConnected) return owner;     // dead end inside the transit chain
                walking = exit;
            }
            // This is reached only when the exit chosen at the last step has stopped being
            // connected by the time the loop re-checks.
            return null;
        }

        private static bool isTransit(IEntityWithPorts entity)
        {
            // Anything that is neither a Machine nor a StorageBase is treated as pass-through,
            // including transports and relays.
            return !(entity is Machine) && !(entity is StorageBase);
        }

        /// <summary>
        /// The port to leave a transit object through: for a Transport the input end when walking upstream, else
        /// the output end; for any relay a connected port of the wanted direction; failing that a connected port
        /// of the other direction, and failing that the first unconnected port of the wanted direction.
        /// </summary>
        private static IoPort pickExitPort(IEntityWithPorts entity, IoPort entered, IoPortType wantType)
        {
            Transport t = entity as Transport;
            // A Transport's ends are fixed, so its port list is not scanned.
            if (t != null) return wantType == IoPortType.Input ? t.StartInputPort : t.EndOutputPort;

            IoPort connectedOne = null;
            IoPort changedDir = null;
            foreach (IoPort port in entity.Ports)
            {
                // The port the walk came in through is skipped so that the walk never turns back
                // on itself.
                if (ReferenceEquals(port, entered)) continue;
                if (port.Type == wantType)
                {
                    if (port.IsConnected) return port;
                    // An unconnected port of the wanted direction is kept only as a last resort;
                    // the caller then stops at this entity because that port is not connected.
                    if (connectedOne == null) connectedOne = port;
                }
                else if (port.IsConnected && changedDir == null) changedDir = port;
            }
            // A connected port in the other direction wins over an unconnected port in the wanted
            // direction.
            return changedDir ?? connectedOne;
        }

        /// <summary>The prototype whose sprite represents an entity - the machine/building proto. Null when the
        /// entity is not a prototyped thing (should not happen for what WalkToBuilding returns, but guarded).</summary>
        internal static IProtoWithIcon IconOf(IEntity entity)
        {
            return (entity != null ? entity.Prototype : null) as IProtoWithIcon;
        }

        private static void setBuildingIcon(Icon icon, IProtoWithIcon proto)
        {
            if (icon == null) return;
            try
            {
                // CreateOption is also what clears it - handing Option<> a null directly is not safe.
                icon.Value(proto != null ? proto.CreateOption() : Option<IProtoWithIcon>.None, true);
            }
            catch {}
        }

        private static void hide()
        {
            if (s_visible && s_panel != null) s_panel.Hide();
            // Clearing s_iconPipe makes the building icons get recomputed when the pipe is hovered
            // again.
            s_visible = false; s_iconPipe = null;
            UndergroundPipeNetworkOverlay.HighlightedTransport = null;
        }

    }
}
