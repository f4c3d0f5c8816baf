/*
 * Installs every Harmony hook the mod needs onto the game methods that GameApi resolves, once the
 * game's types are loadable. TryApply returns false until GameApi.Ready is true. After that it
 * initialises the option, window, indent and font helpers, patches each target through patch, and
 * latches _applied so later calls return true at once. patch skips targets that resolved to null
 * and logs any failure instead of throwing, so one missing or broken hook leaves the rest in
 * place. Plugin calls TryApply from Awake and then again each frame until it succeeds.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.CodeFiles;
using TheEditorWasReplaced.Options;
using TheEditorWasReplaced.Output;
using TheEditorWasReplaced.Sidebar;
using TheEditorWasReplaced.Windows;

namespace TheEditorWasReplaced.Core
{
    static class Patcher
    {
        /// <summary>
        /// Latched true after the first full pass and never reset, so a later call never patches a
        /// second time.
        /// </summary>
        static bool _applied;

        // True once all patches are in; guards every step so Awake can try early
        // and Update can retry until the game finishes loading.
        public static bool TryApply(Harmony harmony)
        {
            if (_applied) return true;
            // Before the game's types resolve nothing is touched, so a call from Awake can fail
            // cleanly and be repeated later.
            if (!GameApi.Ready) return false;

            Plugin.Logger.LogInfo($"Resolved game types: Workspace={GameApi.Workspace.AssemblyQualifiedName} | CodeWindow={GameApi.CodeWindow.AssemblyQualifiedName} | Window={GameApi.Window.AssemblyQualifiedName}");

            GameOptions.Init();
            EditorWindows.Init();
            Editor.CodeIndentPatches.Init();
            Editor.EditorFont.Init();

            // These calls pass no owner, so their patch methods are looked up on
            // WindowCapturePatches.
            patch(harmony, GameApi.OpenCodeWindow, nameof(WindowCapturePatches.OpenCodeWindowPostfix));
            patch(harmony, GameApi.RemoveWindow, nameof(WindowCapturePatches.RemoveWindowPostfix));
            patch(harmony, GameApi.RenameWindow, nameof(WindowCapturePatches.RenameWindowPostfix));
            patch(harmony, GameApi.GetOpenWindowByScreenPos, nameof(WindowCapturePatches.GetOpenWindowPostfix));
            // Passing null for the owner keeps the WindowCapturePatches default while still asking
            // for a prefix.
            patch(harmony, GameApi.GetWorldWordRect, nameof(WindowCapturePatches.GetWorldWordRectPrefix), null, true);
            patch(harmony, GameApi.GetWorldLineRect, nameof(WindowCapturePatches.GetWorldLineRectPrefix), null, true);

            // Docs: the mod's own page.
            patch(harmony, GameApi.LoadDoc, nameof(Docs.DocsPatches.LoadDocPostfix),
                typeof(Docs.DocsPatches));

            // Installed as prefixes, so these run before the game's own OpenAndGoTo and before the
            // docs window's LoadDoc.
            patch(harmony, GameApi.OpenAndGoTo, nameof(OutputPatches.OpenAndGoToPrefix), typeof(OutputPatches), true);
            patch(harmony, GameApi.DocsWindowLoadDoc, nameof(OutputPatches.LoadDocPrefix), typeof(OutputPatches), true);

            // Auto-indent after the fact: a prefix on both insert entry points.
            patch(harmony, GameApi.OnCodeInserted, nameof(Editor.CodeIndentPatches.OnCodeInsertedPrefix),
                typeof(Editor.CodeIndentPatches), true);
            // Both insertion paths are hooked, so indentation applies whichever one the editor
            // takes.
            patch(harmony, GameApi.UpdateTokens, nameof(Editor.CodeIndentPatches.UpdateTokensPrefix),
                typeof(Editor.CodeIndentPatches), true);

            // External usability/bug fixes - module names in the lexer, the
            // import-statement carve-out, and `import x.y.z` resolution:
            patch(harmony, GameApi.Tokenize, nameof(Editor.ImportPatches.TokenizePostfix),
                typeof(Editor.ImportPatches),
                false);
            // GetWordList and IsImportStatement get prefixes that replace the game's result only
            // inside a from-import statement; ImportVar gets a postfix that runs after the game
            // has bound the dotted name.
            patch(harmony, GameApi.GetWordList, nameof(Editor.ImportPatches.GetWordListPrefix),
                typeof(Editor.ImportPatches), true);
            patch(harmony, GameApi.IsImportStatement, nameof(Editor.ImportPatches.IsImportStatementPrefix),
                typeof(Editor.ImportPatches), true);
            patch(harmony, GameApi.ImportVar, nameof(Editor.ImportPatches.ImportVarPostfix),
                typeof(Editor.ImportPatches), false);

            // Scroll and menu input:
            patch(harmony, GameApi.Scroll, nameof(Sidebar.ScrollPatches.ScrollPrefix),
                typeof(Sidebar.ScrollPatches), true);
            patch(harmony, GameApi.MenuOpen, nameof(Sidebar.GameInputPatches.OpenPrefix),
                typeof(Sidebar.GameInputPatches), true);

            // File watcher hooks.
            patch(harmony, GameApi.StartFileWatcher,
                nameof(CodeFiles.WatcherPatches.StartFileWatcherPostfix),
                typeof(CodeFiles.WatcherPatches));
            patch(harmony, GameApi.OnFileChanged,
                nameof(CodeFiles.WatcherPatches.OnFileChangedPostfix),
                typeof(CodeFiles.WatcherPatches));
            patch(harmony, GameApi.ApplyCodeChanges,
                nameof(CodeFiles.WatcherPatches.ApplyCodeChangesPostfix),
                typeof(CodeFiles.WatcherPatches));

            // Options sidebar tab: register it and load its settings from the save.
            patch(harmony, GameApi.GetAllOptions, nameof(Options.OptionsPatches.GetAllOptionsPostfix),
                typeof(Options.OptionsPatches));
            patch(harmony, GameApi.LoadOptions, nameof(Options.OptionsPatches.LoadOptionsPostfix),
                typeof(Options.OptionsPatches));

            // Logger hooks: WriteLog is observed after it runs, and Clear before it runs.
            patch(harmony, GameApi.LoggerWriteLog, nameof(LoggerPatches.WriteLogPostfix),
                typeof(LoggerPatches));
            patch(harmony, GameApi.LoggerClear, nameof(LoggerPatches.ClearPrefix),
                typeof(LoggerPatches), true);
            // StartExecution gets both a prefix and a postfix, on the main and the UI simulation
            // alike; patch installs one side per call, hence two calls per target.
            patch(harmony, GameApi.MainSimStartExecution, nameof(LoggerPatches.StartExecutionPrefix),
                typeof(LoggerPatches), true);
            patch(harmony, GameApi.MainSimStartExecution, nameof(LoggerPatches.StartExecutionPostfix),
                typeof(LoggerPatches), false);
            patch(harmony, GameApi.UiSimStartExecution, nameof(LoggerPatches.StartExecutionPrefix),
                typeof(LoggerPatches), true);
            patch(harmony, GameApi.UiSimStartExecution, nameof(LoggerPatches.StartExecutionPostfix),
                typeof(LoggerPatches),
                false);

            // Keep the sidebar state in the save, and put it back when one loads.
            patch(harmony, GameApi.WriteSaveGame, nameof(StatePersistence.WriteSaveGamePrefix),
                typeof(StatePersistence), true);
            // Harmony passes the loaded MainSim to LoadPostfix by parameter name, after the game's
            // own load has run.
            patch(harmony, GameApi.SaverLoad, nameof(CodeFilesPatches.LoadPostfix),
                typeof(CodeFilesPatches), false);

            // As a postfix, WriteCodeFilesPostfix sees the files the game has just written and can
            // move or delete them.
            patch(harmony, GameApi.WriteCodeFiles, nameof(CodeFilesPatches.WriteCodeFilesPostfix),
                typeof(CodeFilesPatches));
            // Set even when some patch calls logged a failure, since patch never rethrows; a hook
            // that failed is not retried.
            _applied = true;
            string methodsList = string.Join(", ",
                harmony.GetPatchedMethods().Select(m => m.DeclaringType?.Name + "." + m.Name));
            Plugin.Logger.LogInfo($"All window capture patches applied. Patched methods: [{methodsList}]");
            return true;
        }

        /// <summary>
        /// Installs one patch method on target, as either a prefix or a postfix, never both in one
        /// call.
        /// </summary>
        static void patch(Harmony harmony, MethodInfo target, string patchMethodName,
            Type patchOwner = null, bool prefix = false)
        {
            // A target that GameApi could not resolve is skipped without a log line, which leaves
            // that feature off.
            if (target == null) return;
            try
            {
                // The patch method may be public or not, but it must be static; instance members
                // are not searched.
                var method = new HarmonyMethod((patchOwner ?? typeof(WindowCapturePatches))
                    .GetMethod(patchMethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static));
                harmony.Patch(target, prefix ? method : null, prefix ? null : method);
                Plugin.Logger.LogDebug($"Patched {target.DeclaringType?.Name}.{target.Name} <- {patchMethodName}.");
            }
            catch (Exception e)
            {
                // Only the message is logged and the exception is swallowed, so installation goes
                // on with the next target.
                Plugin.Logger.LogWarning($"Failed to patch {target.DeclaringType?.Name}.{target.Name}: {e.Message}");
            }
        }
    }
}
