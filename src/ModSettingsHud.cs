using System;
using Mafi;
using Mafi.Localization;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace UndergroundPipes
{
    /// <summary>
    /// A small panel with one toggle per session setting of UndergroundPipeSettings.
    /// </summary>
    internal static class ModSettingsHud
    {
        private const string ToggleIcon = "Assets/Unity/UserInterface/General/Show128.png";

        private static UiRoot s_uiRoot;
        private static PanelRow s_panel;
        private static bool s_failed;

        public static void Initialize(DependencyResolver resolver)
        {
            // The earlier session's HUD is hidden and dropped; EnsureBuilt makes a new one.
            if (s_panel != null) { try { s_panel.SetVisible(false); } catch {} }
            s_panel = null; s_uiRoot = null; s_failed = false;
            try { s_uiRoot = resolver.Resolve<UiRoot>(); }
            catch (Exception e) { Log.Warning("[UndergroundPipes] Settings HUD is not available during EarlyInit: " + e.Message); }
        }

        /// <summary>Builds the HUD once, when the UiRoot is there. Called every frame by the ticker.</summary>
        public static void EnsureBuilt()
        {
            // After a failed build, wait for the next Initialize.
            if (s_panel != null || s_failed || s_uiRoot == null) return;
            try
            {
                var toggles = new Column();
                addToggle(toggles, "X-ray", () => UndergroundPipeSettings.ShowUndergroundPipes, on =>
                {
                    UndergroundPipeSettings.ShowUndergroundPipes = on;
                    // The x-ray's own updates stop while it is off, so the ghosts already shown go now.
                    if (!on) { UndergroundPipeNetworkOverlay.Clear(); UndergroundPipeOverlay.ClearAll(); }
                });
                addToggle(toggles, "Hover read-out", () => UndergroundPipeSettings.ShowReadout, on => UndergroundPipeSettings.ShowReadout = on);
                addToggle(toggles, "Inspector", () => UndergroundPipeSettings.ShowInspector, on => UndergroundPipeSettings.ShowInspector = on);
                addToggle(toggles, "Building icons", () => UndergroundPipeSettings.ShowBuildingIcons, on => UndergroundPipeSettings.ShowBuildingIcons = on);
                addToggle(toggles, "Colour by product", () => UndergroundPipeSettings.ColorByProduct, on => UndergroundPipeSettings.ColorByProduct = on);

                var panel = new PanelRow();
                panel.BodyAdd(toggles);
                // Top right, clear of the inspector on the left.
                panel.AbsolutePosition(8.px(), 8.px(), null, null);
                s_uiRoot.AddComponent(panel);
                s_panel = panel;
            }
            catch (Exception ex)
            {
                Log.Warning("[UndergroundPipes] settings HUD build failed: " + ex.Message);
                s_failed = true;
                s_panel = null;
            }
        }

        private static void addToggle(Column toggles, string name, Func<bool> get, Action<bool> set)
        {
            var label = new Label(default(LocStrFormatted));
            Action showState = () => label.Value(new LocStrFormatted(ModLang.T(name) + ": " + ModLang.T(get() ? "on" : "off")));
            var button = new ButtonIcon(Button.General, ToggleIcon, () => { set(!get()); showState(); });
            var row = new Row(6.px()).AlignItemsCenter();
            row.Add(button); row.Add(label);
            toggles.Add(row);
            showState();
        }
    }
}
