using System;
using Mafi.Serialization;
using UnityEngine;

namespace UndergroundPipes
{
    /// <summary>
    /// The mod's settings: toggles the player switches for the session (ModSettingsHud), and values
    /// configured in config.json.
    /// </summary>
    internal static class UndergroundPipeSettings
    {
        public static bool ShowUndergroundPipes { get; set; }
        public static bool ShowReadout { get; set; }
        public static bool ShowInspector { get; set; }
        public static bool ShowBuildingIcons { get; set; }
        public static bool ColorByProduct { get; set; }

        /// <summary>How many tiles below the surface a transport may go.</summary>
        public static int MaxDepth { get; private set; }
        /// <summary>Icon size in px on the hover card and the inspector.</summary>
        public static int IconSize { get; private set; }
        public static Color ColorShallow { get; private set; }
        public static Color ColorDeep { get; private set; }
        public static float OverlayAlpha { get; private set; }

        public static void ResetSessionToggles()
        {
            ShowUndergroundPipes = true;
            ShowReadout = true;
            ShowInspector = true;
            ShowBuildingIcons = true;
            ColorByProduct = false;
        }

        /// <summary>
        /// Reads the configured values. A value absent from the config keeps its default; with no config
        /// at all this throws after the defaults are set, and EarlyInit goes on with them.
        /// </summary>
        public static void InitializeConfig(JsonConfig config)
        {
            MaxDepth = 3;
            IconSize = 32;
            ColorShallow = new Color(0.3f, 0.85f, 1f, 1f);
            ColorDeep = new Color(0.15f, 0.25f, 0.9f, 1f);
            OverlayAlpha = 0.55f;
            // Materials cached with the old colours are dropped even when the read fails, so the
            // defaults take effect too.
            try
            {
                if (config == null) throw new InvalidOperationException("the mod folder has no config.json");
                if (config.TryGetValue("MaxDepth", out int maxDepth)) MaxDepth = maxDepth;
                if (config.TryGetValue("IconSize", out int iconSize)) IconSize = iconSize;
                if (config.TryGetValue("ColorShallow", out float[] shallow)) ColorShallow = new Color(shallow[0], shallow[1], shallow[2], 1f);
                if (config.TryGetValue("ColorDeep", out float[] deep)) ColorDeep = new Color(deep[0], deep[1], deep[2], 1f);
                if (config.TryGetValue("OverlayAlpha", out float alpha)) OverlayAlpha = alpha;
            }
            finally
            {
                UndergroundPipeOverlay.ClearMaterialCache();
            }
        }
    }
}
