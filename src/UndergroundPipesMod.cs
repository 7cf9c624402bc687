using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Transports;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Core.Terrain;
using Mafi.Localization;
using Mafi.Serialization;
using Mafi.Unity;
using Mafi.Unity.Camera;
using Mafi.Unity.Factory.Transports;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ports.Io;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.Ui.Controllers;
using UnityEngine;
using HarmonyLib;

namespace UndergroundPipes
{
    // Entry point. Initialises the underground overlays and tools and
    // applies Harmony patches for the underground transport behaviour.
    public sealed class UndergroundPipesMod : DataOnlyMod
    {
        private readonly string m_modRootPath;

        public UndergroundPipesMod(ModManifest manifest) : base(manifest)
        {
            m_modRootPath = manifest.RootDirectoryPath;

            Log.Info("[UndergroundPipes] constructed");
        }

        public override void RegisterPrototypes(ProtoRegistrator registrator)
        {
        }

        public override void EarlyInit(DependencyResolver resolver)
        {
            ModLang.Initialize(m_modRootPath);
            // Session toggles are reset before the config is read, so a re-init starts from
            // defaults even when config.json fails to load.
            UndergroundPipeSettings.ResetSessionToggles();
            try
            {
                // If this throws, the settings keep their defaults and init continues.
                UndergroundPipeSettings.InitializeConfig(JsonConfig);
            }
            catch (Exception e)
            {
                Log.Warning("[UndergroundPipes] config.json not available, using defaults: " + e.Message);
            }
            // Each dependency group gets its own try block: if one is absent,
            // only that feature fails.
            try
            {
                UndergroundPipeOverlay.Initialize(resolver.Resolve<LinesFactory>());
            }
            catch (Exception e)
            {
                Log.Warning("[UndergroundPipes] Surface trace overlay is not available during EarlyInit: " + e.Message);
            }

            try
            {
                UndergroundPipeOverlay.Initialize(
                    resolver.Resolve<TransportModelFactory>(),
                    resolver.Resolve<ObjectHighlighter>());

                TerrainManager terrainManager = resolver.Resolve<TerrainManager>();
                UndergroundPipeServices.Initialize(terrainManager);
                UndergroundPipeNetworkOverlay.Initialize(
                    resolver.Resolve<TransportsManager>(),
                    terrainManager);
                UndergroundPipeOverlayTicker.EnsureExists();
            }
            catch (Exception e)
            {
                Log.Warning("[UndergroundPipes] Underground x-ray overlay is not available during EarlyInit: " + e.Message);
            }

            // The port x-ray gets its own isolation boundary: if it fails to
            // resolve, the trace x-ray above stays live.
            try
            {
                // This is a separate Initialize overload from the one in the block above. It only
                // adds the port renderer.
                UndergroundPipeNetworkOverlay.Initialize(resolver.Resolve<IoPortsRenderer>());
            }
            catch (Exception e)
            {
                Log.Warning("[UndergroundPipes] Underground port overlay is not available during EarlyInit: " + e.Message);
            }
            try
            {
                RoadModCompat.Initialize(resolver.Resolve<EntitiesManager>());
            }
            catch (Exception e)
            {
                Log.Warning(
                    "[UndergroundPipes] EntitiesManager not available, road-mod compat disabled: " + e.Message
                );
            }
            try
            {
                UndergroundPipeServices.ProductsSlimIds = resolver.Resolve<ProductsSlimIdManager>();

                // ShortcutsManager is optional.
                ShortcutsManager shortcuts = null;
                // A failed resolve leaves shortcuts null, and the riser controller is still
                // initialised with null.
                try { shortcuts = resolver.Resolve<ShortcutsManager>(); } catch { }

                SurfaceRiserController.Initialize(
                    resolver.Resolve<TerrainCursor>(),
                    resolver.Resolve<TerrainOccupancyManager>(),
                    resolver.Resolve<ProductsSlimIdManager>(),
                    resolver.Resolve<TerrainManager>(),
                    resolver.Resolve<CameraController>(),
                    resolver.Resolve<UiRoot>(),
                    shortcuts);
            }
            catch (Exception e)
            {
                Log.Warning("[UndergroundPipes] Surface-riser hover read-out is not available during EarlyInit: " + e.Message);
            }
            // These two calls sit outside any try block, so an exception here stops the rest of
            // EarlyInit, including the Harmony patching.
            ModSettingsHud.Initialize(resolver);
            PipeInspectorPanel.BeginSession(resolver);
            try { UndergroundPipeOverlayTicker.EnsureExists(); } catch { }

            // We apply once per process to be safe against double-init paths.
            if (!s_harmonyApplied)
            {
                // The flag is set before patching, so a failed PatchAll is not retried on a later
                // init.
                s_harmonyApplied = true;
                try
                {
                    Harmony harmony = new Harmony("UndergroundPipes");
                    // PatchAll applies every [HarmonyPatch] class in this assembly. The inspector
                    // patch is applied separately on the same Harmony instance.
                    harmony.PatchAll(typeof(UndergroundPipesMod).Assembly);
                    TransportInspectorPatch.Apply(harmony);
                    Log.Info("[UndergroundPipes] Harmony patches applied");
                }
                catch (Exception e)
                {
                    Log.Warning("[UndergroundPipes] Harmony patching failed: " + e);
                }
            }

        }

        private static bool s_harmonyApplied;

        public override void MigrateJsonConfig(VersionSlim savedVersion, Dict<string, object> savedValues)
        {
        }
    }

    // -----------------------------------------------------------------
    //  TransportsManager.canBuildTransport
    // -----------------------------------------------------------------
    // Vanilla blocks a trajectory whose tiles are occupied by a road.
    //
    // For a transport that can be buried, this patch clears that block
    // when it is caused solely by a road. The self-crossing test still
    // applies.
    [HarmonyPatch(typeof(TransportsManager), "canBuildTransport")]
    internal static class BuriedPipeRoadBuildValidationPatch
    {
        /// <summary>
        /// These accessors are bound by private field name, so they must match the game's field
        /// names exactly.
        /// </summary>
        private static readonly AccessTools.FieldRef<TransportsManager, TerrainOccupancyManager> Occupancy =
            AccessTools.FieldRefAccess<TransportsManager, TerrainOccupancyManager>("m_occupancyManager");
        private static readonly AccessTools.FieldRef<TransportsManager, TerrainManager> Terrain =
            AccessTools.FieldRefAccess<TransportsManager, TerrainManager>("m_terrain");

        /// <summary>
        /// Runs after vanilla, so __result, error and blockingEntity already hold the vanilla
        /// verdict. It only ever turns a refusal into a permit, never the reverse.
        /// </summary>
        private static void Postfix(
            TransportsManager __instance,
            TransportTrajectory trajectory,
            Predicate<EntityId> ignoreForCollisions,
            ref LocStrFormatted error,
            ref Option<IStaticEntity> blockingEntity,
            ref bool __result)
        {
            // A permitted trajectory is left as it is. Without the road compat layer there is no
            // way to tell a road blocker apart from other blockers.
            if (__result || !RoadModCompat.Available)
            {
                return;
            }
            try
            {
                if (trajectory?.TransportProto == null
                    || !trajectory.TransportProto.CanBeBuried)
                {
                    return;
                }
                // Only a refusal whose reported blocker is a road type is reconsidered. Any other
                // blocker keeps the vanilla refusal.
                if (blockingEntity.IsNone
                    || !RoadModCompat.IsRoadType(blockingEntity.Value.GetType()))
                {
                    return;
                }
                TerrainOccupancyManager occ = Occupancy(__instance);
                TerrainManager terrain = Terrain(__instance);
                if (occ == null || terrain == null)
                {
                    return;
                }
                // The occupancy check is repeated over all tiles with buried roads ignored, so a
                // non-road blocker on another tile still refuses.
                if (!RoadModCompat.CanAddIgnoringBuriedRoads(
                        occ, terrain, trajectory.OccupiedTiles.AsSlice,
                        ignoreForCollisions, out _))
                {
                    return;
                }
                // The trajectory must still not cross itself, because the vanilla refusal may have
                // covered that too.
                if (occ.AreTilesSelfColliding(trajectory.OccupiedTiles.AsSlice))
                {
                    return;
                }
                // All three outputs are cleared together, so callers see a consistent success with
                // no blocker and no message.
                blockingEntity = Option<IStaticEntity>.None;
                error = LocStrFormatted.Empty;
                __result = true;
            }
            catch
            {
                // Never change the vanilla answer on a patch error.
            }
        }
    }

    // -----------------------------------------------------------------
    //  TransportBuildController.pickAtCursorPosition
    // -----------------------------------------------------------------
    // For a proto that can be buried, the lowest non-colliding height that
    // vanilla computes at the cursor is replaced by zero, so the pick
    // starts at the terrain line. Other protos use the original result.
    [HarmonyPatch]
    internal static class BuriedPipePickHeightPatch
    {
        private static readonly AccessTools.FieldRef<TransportBuildController, Option<TransportProto>> CurrentProto =
            AccessTools.FieldRefAccess<TransportBuildController, Option<TransportProto>>("m_currTransportProto");

        private static MethodBase TargetMethod() => AccessTools.Method(
            typeof(TransportBuildController), "pickAtCursorPosition");

        /// <summary>
        /// Harmony runs this over the IL of pickAtCursorPosition. Every call to
        /// GetLowestNonCollidingHeight is kept and followed by a call that filters its result, so
        /// vanilla code after it sees the filtered height.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo target = AccessTools.Method(
                typeof(TransportHelper), "GetLowestNonCollidingHeight");
            MethodInfo replacement = AccessTools.Method(
                typeof(BuriedPipePickHeightPatch), nameof(AllowBuriedPickHeight));
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(target))
                {
                    // At this point the vanilla height is on the evaluation stack. Pushing `this`
                    // after it makes the stack order (height, controller), which is the parameter
                    // order of AllowBuriedPickHeight. Swapping the parameters would break the IL.
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    // This consumes both stack values and leaves one HeightTilesI, so the stack
                    // depth matches what the rest of the method expects.
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                }
            }
        }

        /// <summary>
        /// Only the current build proto decides the result. For example, a vanilla height of 2
        /// stays 2 for a proto that cannot be buried and becomes 0 for one that can.
        /// </summary>
        private static HeightTilesI AllowBuriedPickHeight(
            HeightTilesI original, TransportBuildController controller)
        {
            Option<TransportProto> proto = CurrentProto(controller);
            if (!proto.HasValue || !proto.Value.CanBeBuried)
            {
                return original;
            }
            return HeightTilesI.Zero;
        }
    }

    // -----------------------------------------------------------------
    //  TransportBuildController.transportDown
    // -----------------------------------------------------------------
    // Overrides the down keybinding while an underground transport
    // prototype is selected as the current build tool.
    //
    // The relative height steps down one tile and stops at the depth
    // limit: one tile for a transport without a previous tier, the
    // configured maximum depth otherwise. A sound tells whether the
    // height changed or the limit was reached.
    [HarmonyPatch]
    internal static class BuriedPipeTransportDownPatch
    {
        private static readonly AccessTools.FieldRef<TransportBuildController, Option<TransportProto>> CurrentProto =
            AccessTools.FieldRefAccess<TransportBuildController, Option<TransportProto>>("m_currTransportProto");
        private static readonly AccessTools.FieldRef<TransportBuildController, TerrainCursor> TerrainCursor =
            AccessTools.FieldRefAccess<TransportBuildController, TerrainCursor>("m_terrainCursor");
        private static readonly AccessTools.FieldRef<TransportBuildController, Vector3> LastMousePos =
            AccessTools.FieldRefAccess<TransportBuildController, Vector3>("m_lastMousePos");
        private static readonly AccessTools.FieldRef<TransportBuildController, AudioSource> DownSound =
            AccessTools.FieldRefAccess<TransportBuildController, AudioSource>("m_downSound");
        private static readonly AccessTools.FieldRef<TransportBuildController, AudioSource> InvalidOpSound =
            AccessTools.FieldRefAccess<TransportBuildController, AudioSource>("m_invalidOpSound");

        private static MethodBase TargetMethod() => AccessTools.Method(
            typeof(TransportBuildController), "transportDown");

        /// <summary>
        /// Returning false skips vanilla transportDown entirely. Returning true leaves cheat
        /// burying and protos that cannot be buried to vanilla.
        /// </summary>
        private static bool Prefix(TransportBuildController __instance)
        {
            if (ModCompat.CheatBuryingActive)
                return true; // let vanilla handle it

            Option<TransportProto> protoOpt = CurrentProto(__instance);
            if (protoOpt.IsNone || !protoOpt.Value.CanBeBuried)
                return true; // let vanilla handle non-underground transports

            Mafi.Unity.InputControl.TerrainCursor cursor = TerrainCursor(__instance);
            ThicknessTilesI old = cursor.RelativeHeight;
            // The depth limit is in tiles below the cursor base. A proto with no previous tier may
            // go at most 1 tile down; any other proto may go MaxDepth tiles down.
            int floor = protoOpt.Value.Upgrade.PreviousTier.IsNone
                ? 1
                : UndergroundPipeSettings.MaxDepth;
            ThicknessTilesI clampFloor = new ThicknessTilesI(-floor);
            // The height steps down one tile and is clamped at the floor. For example, with
            // MaxDepth 3 the height goes 0 to -1, then -2, then -3, and a further press stays at
            // -3.
            cursor.RelativeHeight = (cursor.RelativeHeight - ThicknessTilesI.One).Max(clampFloor);
            LastMousePos(__instance) = UnityEngine.Vector3.zero;
            // An unchanged height means the clamp held, so the invalid-operation sound plays
            // instead of the down sound.
            if (old != cursor.RelativeHeight) {
                DownSound(__instance).Play();
            } else {
                InvalidOpSound(__instance).Play();
            }
            return false;
        }
    }

    // -----------------------------------------------------------------
    //  TransportPreviewVisualizer.Show / Clear
    // -----------------------------------------------------------------
    // The buried parts of the planned route are drawn as x-ray ghosts
    // beside the game's own preview, and go with it.
    [HarmonyPatch(typeof(TransportPreviewVisualizer), nameof(TransportPreviewVisualizer.Show))]
    internal static class BuriedPipePreviewShowPatch
    {
        /// <summary>
        /// ___m_previewManager is the visualizer's private field, bound by name.
        /// </summary>
        private static void Postfix(
            TransportPreviewVisualizer __instance,
            TransportPreviewSpec spec,
            TransportPreviewManager ___m_previewManager)
        {
            UndergroundPipeOverlay.ShowFor(__instance, spec, ___m_previewManager);
        }
    }

    [HarmonyPatch(typeof(TransportPreviewVisualizer), nameof(TransportPreviewVisualizer.Clear))]
    internal static class BuriedPipePreviewClearPatch
    {
        private static void Postfix(TransportPreviewVisualizer __instance)
        {
            UndergroundPipeOverlay.ClearFor(__instance);
        }
    }

    // -----------------------------------------------------------------
    //  TransportBuildController.InputUpdate, DeleteToolController.InputUpdate
    // -----------------------------------------------------------------
    // While a build or delete tool is active, it drives the world x-ray
    // each frame in place of the ticker's persistent refresh.
    [HarmonyPatch(typeof(TransportBuildController), nameof(TransportBuildController.InputUpdate))]
    internal static class BuildToolXrayPatch
    {
        private static void Postfix(TransportBuildController __instance)
        {
            UndergroundPipeNetworkOverlay.Update(__instance);
        }
    }

    [HarmonyPatch(typeof(DeleteToolController), nameof(DeleteToolController.InputUpdate))]
    internal static class DeleteToolXrayPatch
    {
        private static void Postfix()
        {
            UndergroundPipeNetworkOverlay.UpdateForDeleteTool();
        }
    }

    // -----------------------------------------------------------------
    //  TransportInspector.openFor
    // -----------------------------------------------------------------
    // Latches the left-hand pipe panel to a clicked transport that can be
    // buried. It has no [HarmonyPatch] attribute: EarlyInit applies it
    // through Apply, so PatchAll does not apply it a second time.
    internal static class TransportInspectorPatch
    {
        public static void Apply(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(TransportInspector), "openFor"),
                postfix: new HarmonyMethod(typeof(TransportInspectorPatch), nameof(Postfix)));
        }

        private static void Postfix(Transport transport)
        {
            if (transport?.Prototype != null && transport.Prototype.CanBeBuried)
            {
                PipeInspectorPanel.LatchTo(transport);
            }
        }
    }
}
