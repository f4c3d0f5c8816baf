/*
 * Finds the game's methods and fields by name with Harmony's AccessTools and keeps them in static
 * fields for the rest of the plug-in. Nothing is looked up until Ready is read while an assembly
 * named Core is loaded. That first read fills every member in one pass and sets the three type
 * fields last, so a set Workspace means the pass has finished and later reads return at once.
 * MainSimInstance reads the running sim directly instead of through reflection.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace TheEditorWasReplaced.Api
{
    /// <summary>
    /// The game's types and members, looked up by name once the game's Core assembly is loaded.
    /// A member the game no longer has stays null, and its callers skip it.
    /// </summary>
    internal static class GameApi
    {
        /// <summary>
        /// Filled at the very end of resolve, Workspace after the other two, and null before then.
        /// </summary>
        public static Type Workspace, CodeWindow, Window;

        /// <summary>
        /// Each is null until resolve runs, and stays null when its type has no member of that
        /// name.
        /// </summary>
        public static MethodInfo OpenCodeWindow, RemoveWindow, RenameWindow, GetOpenWindowByScreenPos,
            AddNewWindow, Scroll, GetWorldWordRect, GetWorldLineRect, LoadDoc, OpenAndGoTo,
            DocsWindowLoadDoc, OnCodeInserted, UpdateTokens, Tokenize, GetWordList, IsImportStatement,
            RenameCodeWindow, ImportVar, MenuOpen, StartFileWatcher, OnFileChanged, ApplyCodeChanges,
            GetAllOptions, LoadOptions, ValueOfString, LoggerWriteLog, LoggerClear, MainSimStartExecution,
            UiSimStartExecution, StopMainExecution, WriteSaveGame, SaverLoad, WriteCodeFiles,
            GetCurrentSaveGameJson;

        /// <summary>
        /// Found the same way: codeWindows on Workspace, options on OptionHolder, and the rest on
        /// CodeWindow.
        /// </summary>
        public static FieldInfo CodeWindows, FileName, IsExecuting, ExecuteSprite, StopSprite, PrevText,
            PrevSelectionStart, PrevSelectionEnd, CachedProgram, OptionsDict;

        /// <summary>True once the game's window types resolve; resolves every member on the first success.</summary>
        public static bool Ready
        {
            get
            {
                // Workspace is set only as the last step of resolve, so once it is non-null every
                // lookup has already run and none is repeated.
                if (Workspace != null)
                    return true;
                // Compares the simple assembly name only. Until an assembly named Core is loaded,
                // this returns false without touching the game's types, which are named only
                // inside resolve.
                if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "Core"))
                    return false;
                resolve();
                // resolve takes all three types with typeof, so none of them is null after it
                // returns, and this yields true.
                return Workspace != null && CodeWindow != null && Window != null;
            }
        }

        /// <summary>The running MainSim, or null.</summary>
        public static object MainSimInstance() => MainSim.Inst;

        /// <summary>
        /// Fills every member in one pass. A lookup that finds nothing leaves its own field null,
        /// and the lookups after it still run.
        /// </summary>
        static void resolve()
        {
            // Kept in a local so that the CodeWindow field stays null until the last lines of the
            // pass.
            Type codeWindow = typeof(global::CodeWindow);
            OpenCodeWindow = AccessTools.Method(typeof(global::Workspace), "OpenCodeWindow");
            RemoveWindow = AccessTools.Method(typeof(global::Workspace), "RemoveWindow");
            RenameWindow = AccessTools.Method(typeof(global::Workspace), "RenameWindow");
            GetOpenWindowByScreenPos = AccessTools.Method(typeof(global::Workspace), "GetOpenWindowByScreenPos");
            AddNewWindow = AccessTools.Method(typeof(global::Workspace), "AddNewWindow");
            Scroll = AccessTools.Method(typeof(global::Workspace), "Scroll");
            GetWorldWordRect = AccessTools.Method(typeof(Highlighter), "GetWorldWordRect");
            GetWorldLineRect = AccessTools.Method(typeof(Highlighter), "GetWorldLineRect");
            LoadDoc = AccessTools.Method(typeof(DocLoader), "LoadDoc");
            OpenAndGoTo = AccessTools.Method(typeof(DocsWindow), "OpenAndGoTo");
            // DocLoader and DocsWindow each have a method named LoadDoc, so the DocsWindow one
            // goes into its own field.
            DocsWindowLoadDoc = AccessTools.Method(typeof(DocsWindow), "LoadDoc");
            OnCodeInserted = AccessTools.Method(codeWindow, "OnCodeInserted");
            UpdateTokens = AccessTools.Method(codeWindow, "UpdateTokens");
            GetWordList = AccessTools.Method(codeWindow, "GetWordList");
            IsImportStatement = AccessTools.Method(codeWindow, "IsImportStatement");
            RenameCodeWindow = AccessTools.Method(codeWindow, "RenameCodeWindow");
            Tokenize = AccessTools.Method(typeof(Lexer), "Tokenize");
            ImportVar = AccessTools.Method(typeof(Scope), "ImportVar");
            MenuOpen = AccessTools.Method(typeof(Menu), "Open");
            StartFileWatcher = AccessTools.Method(typeof(CodeFileWatcher), "StartFileWatcher");
            OnFileChanged = AccessTools.Method(typeof(CodeFileWatcher), "OnFileChanged");
            ApplyCodeChanges = AccessTools.Method(typeof(CodeFileWatcher), "ApplyCodeChanges");
            GetAllOptions = AccessTools.Method(typeof(OptionHolder), "GetAllOptions");
            LoadOptions = AccessTools.Method(typeof(OptionHolder), "LoadOptions");
            ValueOfString = AccessTools.Method(typeof(OptionHolder), "ValueOfString");
            OptionsDict = AccessTools.Field(typeof(OptionHolder), "options");
            LoggerWriteLog = AccessTools.Method(typeof(Logger), "WriteLog");
            LoggerClear = AccessTools.Method(typeof(Logger), "Clear");
            // StartExecution is taken from both MainSim and UiSim, each into its own field.
            MainSimStartExecution = AccessTools.Method(typeof(MainSim), "StartExecution");
            StopMainExecution = AccessTools.Method(typeof(MainSim), "StopExecution");
            UiSimStartExecution = AccessTools.Method(typeof(UiSim), "StartExecution");
            WriteSaveGame = AccessTools.Method(typeof(Saver), "WriteSaveGame");
            SaverLoad = AccessTools.Method(typeof(Saver), "Load");
            WriteCodeFiles = AccessTools.Method(typeof(Saver), "WriteCodeFiles");
            GetCurrentSaveGameJson = AccessTools.Method(typeof(Saver), "GetCurrentSaveGameJson");
            // codeWindows is looked up on Workspace; every field after it is looked up on
            // CodeWindow.
            CodeWindows = AccessTools.Field(typeof(global::Workspace), "codeWindows");
            FileName = AccessTools.Field(codeWindow, "fileName");
            IsExecuting = AccessTools.Field(codeWindow, "isExecuting");
            ExecuteSprite = AccessTools.Field(codeWindow, "executeSprite");
            StopSprite = AccessTools.Field(codeWindow, "stopSprite");
            PrevText = AccessTools.Field(codeWindow, "prevText");
            PrevSelectionStart = AccessTools.Field(codeWindow, "prevSelectionStart");
            PrevSelectionEnd = AccessTools.Field(codeWindow, "prevSelectionEnd");
            CachedProgram = AccessTools.Field(codeWindow, "cachedProgram");
            // The types go last: Ready reads Workspace as the sign that every member is resolved.
            Window = typeof(global::Window);
            CodeWindow = codeWindow;
            Workspace = typeof(global::Workspace);
        }
    }
}
