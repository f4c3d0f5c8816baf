/*
 * Keeps a registry of the game's code windows for the current workspace, keyed by file name
 * without regard to case, and controls whether each is shown. Capture starts in
 * OnCodeWindowOpened: a different workspace object first discards every entry, then each window in
 * that workspace's CodeWindows dictionary that is not yet tracked is added, given its chrome and
 * set to its saved or default visibility. The remove and rename callbacks keep keys in step, and
 * most operations first prune entries whose GameObject was destroyed. Tick rebuilds the executing
 * set and hands the entries to WindowTitleUi. Init must run before hide-default option changes are
 * re-applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Core;
using TheEditorWasReplaced.Options;
using UnityEngine;

namespace TheEditorWasReplaced.Windows
{
    internal static class EditorWindows
    {
        /// <summary>
        /// Keys compare ignoring case, so "Main.txt" and "main.txt" name one entry.
        /// </summary>
        private static readonly Dictionary<string, TrackedWindow> _windows =
            new Dictionary<string, TrackedWindow>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Visibility loaded by SetLoadedShown; it is read only when a window is first registered,
        /// where it overrides the hide-default option.
        /// </summary>
        private static readonly Dictionary<string, bool> _savedShown =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys of windows reported as executing, rebuilt from scratch by refreshExecuting.
        /// </summary>
        private static readonly HashSet<string> _executing =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cached sorted copy of the keys; every add, remove, rename or prune sets _keysDirty so
        /// SortedKeys rebuilds it.
        /// </summary>
        private static readonly List<string> _sortedKeys = new List<string>();
        private static bool _keysDirty = true;
        /// <summary>
        /// Compared by reference in OnCodeWindowOpened to detect a workspace switch.
        /// </summary>
        private static object _workspace;
        private static bool _optionsSubscribed;

        internal static object CurrentWorkspace { get { return _workspace; } }

        internal static void Init()
        {
            // A second Init call would otherwise subscribe onOptionChanged twice.
            if (_optionsSubscribed) return;
            _optionsSubscribed = true;
            OptionHolder.OnOptionChanged += onOptionChanged;
        }

        // --- capture -----------------------------------------------------------------

        public static void OnCodeWindowOpened(object workspace, string fileName)
        {
            if (workspace == null || fileName == null)
            {
                Plugin.Logger.LogWarning("OnCodeWindowOpened skipped (workspace=" + (workspace != null) + ", fileName=" + fileName + ").");
                return;
            }

            // The opened window must already be in the workspace's dictionary; if it is not,
            // nothing is registered on this call.
            Component window = findCodeWindow(workspace, fileName);
            if (window == null)
            {
                Plugin.Logger.LogWarning("OnCodeWindowOpened: no CodeWindow registered for '" + fileName + "'.");
                return;
            }

            // Switching workspace also clears the title records, since their windows belong to the
            // old workspace.
            if (_workspace != workspace) resetForNewWorkspace(workspace);
            // Registers every untracked window in the workspace, not only the one just opened, so
            // windows that existed before capture began are picked up too.
            registerUntracked(workspace);
        }

        public static void OnWindowRemoved(object window)
        {
            Component component = window as Component;
            if (component == null) return;
            pruneDestroyed();
            // Matched by GameObject with a linear scan over all entries; a window that was never
            // tracked is ignored.
            TrackedWindow entry = findByGameObject(component.gameObject);
            if (entry != null)
            {
                _windows.Remove(entry.Key);
                _keysDirty = true;
                Plugin.Logger.LogInfo("Untracked code window '" + entry.Key + "'.");
            }
        }

        public static void OnWindowRenamed(object window, string newWindowName)
        {
            Component component = window as Component;
            if (component == null || newWindowName == null) return;
            pruneDestroyed();
            TrackedWindow entry = findByGameObject(component.gameObject);
            // A rename the game refused leaves the window's file name, and so its entry, as it was.
            if (entry != null && GetFileName(component) != entry.Key)
            {
                // The entry is removed under its old key before re-adding. If another entry has
                // newWindowName in another case, that entry is overwritten.
                _windows.Remove(entry.Key);
                // The key is also written onto the entry object, so the hide button's listener and
                // the title label, which read entry.Key, follow the new name.
                entry.Key = newWindowName;
                _windows[newWindowName] = entry;
                _keysDirty = true;
                Plugin.Logger.LogInfo("Renamed tracked window to '" + newWindowName + "'.");
            }
        }

        // --- state -------------------------------------------------------------------

        public static bool TryHide(string key)
        {
            // Returns false when the key is not tracked.
            return setActive(key, false);
        }

        public static bool TryToggle(string key)
        {
            pruneDestroyed();
            TrackedWindow entry;
            // An unknown key returns false without changes; otherwise the stored Shown flag, not
            // the GameObject's activeSelf, decides the new state.
            return _windows.TryGetValue(key, out entry) && setActive(key, !entry.Shown);
        }

        public static bool IsShown(string key)
        {
            TrackedWindow entry;
            // No pruning here, so an entry whose window was just destroyed still reports its last
            // Shown value.
            return _windows.TryGetValue(key, out entry) && entry.Shown;
        }

        internal static List<string> SortedKeys()
        {
            // The sort runs only after the key set changed; repeated calls reuse the cached list.
            if (_keysDirty)
            {
                _sortedKeys.Clear();
                _sortedKeys.AddRange(_windows.Keys);
                // Ordinal order puts uppercase first, so "B.txt" sorts before "a.txt" even though
                // keys match ignoring case.
                _sortedKeys.Sort(StringComparer.Ordinal);
                _keysDirty = false;
            }
            // The same list instance is returned every time and is cleared and refilled on
            // rebuild, so a caller holding it sees it change.
            return _sortedKeys;
        }

        public static bool IsExecuting(string key)
        {
            // Reflects the state as of the last Tick.
            return _executing.Contains(key);
        }

        /// <summary>
        /// Shows or hides a tracked window when its state differs from the requested one.
        /// </summary>
        public static void ApplyShown(string key, bool shown)
        {
            TrackedWindow entry;
            // An unknown key or an unchanged state does nothing.
            if (_windows.TryGetValue(key, out entry) && entry.Shown != shown) setShown(entry, shown);
        }

        public static void CloseAll()
        {
            pruneDestroyed();
            // Every tracked window is hidden, including ones already hidden.
            foreach (TrackedWindow entry in _windows.Values.ToList()) setShown(entry, false);
        }

        public static IEnumerable<KeyValuePair<string, bool>> ShownSnapshot()
        {
            pruneDestroyed();
            // The Select is lazy: pruning happens now, but the pairs are read from the registry
            // whenever the caller enumerates.
            return _windows.Values.Select(e => new KeyValuePair<string, bool>(e.Key, e.Shown));
        }

        internal static IEnumerable<TrackedWindow> TrackedSnapshot()
        {
            // A live view, not a copy; adding or removing entries while a caller enumerates it
            // breaks that enumeration.
            return _windows.Values;
        }

        internal static TrackedWindow FindTracked(string key)
        {
            TrackedWindow entry;
            return _windows.TryGetValue(key, out entry) ? entry : null;
        }

        internal static void SetLoadedShown(Dictionary<string, bool> states)
        {
            // Clearing first means keys absent from the new states fall back to the default; null
            // leaves nothing saved.
            _savedShown.Clear();
            if (states == null) return;
            foreach (KeyValuePair<string, bool> kvp in states) _savedShown[kvp.Key] = kvp.Value;
        }

        internal static bool? SavedShownFor(string key)
        {
            bool value;
            // Null means no saved state, so callers can supply a default with ??.
            return _savedShown.TryGetValue(key, out value) ? value : (bool?)null;
        }

        public static void Tick()
        {
            if (_windows.Count == 0) return;
            pruneDestroyed();
            refreshExecuting();
            WindowTitleUi.Tick(_windows.Values);
        }

        private static void refreshExecuting()
        {
            _executing.Clear();
            MainSim sim = MainSim.Inst;
            // The set stays empty unless a simulation exists, it is executing, and the reflected
            // member was resolved.
            if (sim == null || !sim.IsExecuting() || GameApi.IsExecuting == null) return;
            foreach (TrackedWindow entry in _windows.Values)
            {
                object result = GameApi.IsExecuting.GetValue(entry.CodeWindow);
                // Only a boxed true counts; any other result leaves the window out.
                if (result is bool executing && executing) _executing.Add(entry.Key);
            }
        }

        // --- visibility toggle -------------------------------------------------------

        public static void ApplyHideDefault()
        {
            pruneDestroyed();
            bool show = !ModConfig.HideDefaultFileWindows;
            foreach (TrackedWindow entry in _windows.Values)
            {
                // Compared against activeSelf rather than entry.Shown, so windows whose active
                // state was changed elsewhere are corrected as well.
                if (entry.Go.activeSelf != show) setShown(entry, show);
            }
        }

        private static void onOptionChanged(string option)
        {
            // Exact, case-sensitive match on the option name.
            if (option == "hide default file windows") ApplyHideDefault();
        }

        // --- own-window helpers ------------------------------------------------------

        private static bool setActive(string key, bool shown)
        {
            pruneDestroyed();
            TrackedWindow entry;
            if (!_windows.TryGetValue(key, out entry)) return false;
            setShown(entry, shown);
            return true;
        }

        private static void setShown(TrackedWindow entry, bool shown)
        {
            entry.Go.SetActive(shown);
            entry.Shown = shown;
            if (!shown) Plugin.Logger.LogDebug("Hid code window '" + entry.Key + "'.");
        }

        private static Component findCodeWindow(object workspace, string fileName)
        {
            // Read by reflection; null when the member was not resolved or the value is not a
            // dictionary.
            System.Collections.IDictionary dict = GameApi.CodeWindows?.GetValue(workspace) as System.Collections.IDictionary;
            if (dict == null || !dict.Contains(fileName)) return null;
            return dict[fileName] as Component;
        }

        internal static string GetFileName(Component codeWindow)
        {
            // Null when the reflected member is missing or the value is not a string; callers fall
            // back to the stored key.
            return GameApi.FileName?.GetValue(codeWindow) as string;
        }

        private static TrackedWindow findByGameObject(GameObject go)
        {
            foreach (TrackedWindow entry in _windows.Values)
            {
                if (entry.Go == go) return entry;
            }
            return null;
        }

        private static void pruneDestroyed()
        {
            List<string> dead = null;
            foreach (TrackedWindow entry in _windows.Values)
            {
                // Unity's == reports a destroyed GameObject as null; the list is allocated only
                // when one is found, and removal waits until the loop ends because removing during
                // a dictionary foreach throws.
                if (entry.Go == null) (dead ?? (dead = new List<string>())).Add(entry.Key);
            }
            if (dead != null)
            {
                foreach (string key in dead) _windows.Remove(key);
                _keysDirty = true;
            }
        }

        private static void resetForNewWorkspace(object workspace)
        {
            _workspace = workspace;
            _windows.Clear();
            _keysDirty = true;
            WindowTitleUi.Reset();
            Plugin.Logger.LogInfo("New workspace detected; window registry reset.");
        }

        private static void registerUntracked(object workspace)
        {
            System.Collections.IDictionary dict = GameApi.CodeWindows?.GetValue(workspace) as System.Collections.IDictionary;
            if (dict == null) return;
            foreach (System.Collections.DictionaryEntry kvp in dict)
            {
                Component window = kvp.Value as Component;
                if (window == null || window.gameObject == null) continue;
                // The window's own file name wins over the dictionary key.
                string key = GetFileName(window) ?? kvp.Key as string;
                // Already-tracked keys are skipped, so their state is kept; a second window whose
                // name differs only in case is skipped as well.
                if (key == null || _windows.ContainsKey(key)) continue;
                _windows[key] = new TrackedWindow { Key = key, Go = window.gameObject, CodeWindow = window, Shown = window.gameObject.activeSelf };
                WindowChrome.Apply(_windows[key]);
                // Example: a saved false gives hidden; with no saved value and
                // HideDefaultFileWindows on, wanted is false.
                bool wanted = SavedShownFor(key) ?? !ModConfig.HideDefaultFileWindows;
                // Shown was just set from activeSelf, so setShown runs only when the wanted state
                // differs.
                if (window.gameObject.activeSelf != wanted) setShown(_windows[key], wanted);
                _keysDirty = true;
                Plugin.Logger.LogInfo("Tracking code window '" + key + "'.");
            }
        }
    }
}
