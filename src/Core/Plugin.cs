/*
 * BepInEx entry point that creates the shared logger and Harmony instance, has Patcher install the
 * hooks, and drives the mod's per-frame work. Awake tries an early load of the game's Core
 * assembly and a first patch pass. Update ticks the sidebar, output bar, editor windows and
 * deleted-file handling every frame, checks two configured hotkeys, and retries patching until it
 * succeeds.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.CodeFiles;
using TheEditorWasReplaced.Editor;
using TheEditorWasReplaced.Options;
using TheEditorWasReplaced.Output;
using TheEditorWasReplaced.Sidebar;
using TheEditorWasReplaced.Windows;
using UnityEngine;

namespace TheEditorWasReplaced.Core
{
    [BepInPlugin("me.quaritra.theeditorwasreplaced", "The Editor Was Replaced", "1.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Logger;
        internal static Harmony HarmonyInstance;

        // True once all patches are in. Update() keeps retrying until then, because
        // Core.dll (and the game's window types) may load after this plugin does.
        bool _patchesApplied;
        bool _patchTimeoutWarned;

        void Awake()
        {
            Logger = base.Logger;
            Logger.LogInfo($"Plugin me.quaritra.theeditorwasreplaced is loaded!");
            HarmonyInstance = new Harmony("me.quaritra.theeditorwasreplaced");

            // Load Core.dll ourselves so its types are available early.
            try
            {
                // Loading by name is tried only while GameApi cannot yet see the game's types; if
                // it fails, Update's retries take over.
                if (!GameApi.Ready)
                    Assembly.Load("Core");
            }
            catch (System.Exception e)
            {
                Logger.LogDebug("Early Core.dll load failed: " + e.Message);
            }

            if (Patcher.TryApply(HarmonyInstance))
                _patchesApplied = true;
        }

        /// <summary>
        /// Shared across frames; after five logged failures, later per-frame errors are dropped
        /// silently.
        /// </summary>
        static int _updateErrors;

        void Update()
        {
            // Errors are logged rather than thrown, and capped, since they repeat per frame.
            try
            {
                SidebarPanel.Tick();
                OutputBar.Tick();
                EditorWindows.Tick();
                ExternalFileChanges.ProcessDeleted();

                if (ModConfig.IsFocusSearchPressed())
                    SidebarSearch.FocusSearch();

                if (ModConfig.IsToggleOutputBarPressed())
                    OutputBar.Toggle();
            }
            catch (System.Exception e)
            {
                // Post-increment logs the errors counted 0 through 4, so exactly the first five
                // are reported.
                if (_updateErrors++ < 5)
                    Logger.LogError($"Per-frame update failed: {e}");
            }

            if (_patchesApplied)
                return;

            if (Patcher.TryApply(HarmonyInstance))
            {
                _patchesApplied = true;
                return;
            }

            // realtimeSinceStartup counts from game start, not from this plugin's load; the
            // warning fires once while the retries continue.
            if (!_patchTimeoutWarned && Time.realtimeSinceStartup > 30f)
            {
                _patchTimeoutWarned = true;
                Logger.LogWarning("Game types were not found within 30s; window capture is inactive this session.");
            }
        }
    }
}
