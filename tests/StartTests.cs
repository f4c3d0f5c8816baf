/*
 * Checks plug-in startup: every public static GameApi field is resolved, every MethodInfo target
 * the plug-in hooks appears among Harmony's patched methods, and the log reports success with no
 * failures. It then checks that the sidebar and output bar exist and that the saved windows are
 * tracked.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TheEditorWasReplaced.Api;
using TheEditorWasReplaced.Windows;
using UnityEngine;
using Xunit;

namespace TheEditorWasReplaced.Tests
{
    public class StartTests
    {
        // Invoked by the plug-in, not patched.
        private static readonly string[] _invoked =
            { "AddNewWindow", "RenameCodeWindow", "StopMainExecution", "GetCurrentSaveGameJson", "ValueOfString" };

        [Fact]
        public void StartResolvesAndPatchesEveryTargetAndTracksTheSavedWindows()
        {
            MainSim sim = Game.Sim;

            FieldInfo[] members = typeof(GameApi).GetFields(BindingFlags.Public | BindingFlags.Static);
            Assert.All(members, f => Assert.NotNull(f.GetValue(null)));
            var patched = Harmony.GetAllPatchedMethods().ToList();
            var targets = members.Where(f => f.FieldType == typeof(MethodInfo) && !_invoked.Contains(f.Name))
                .Select(f => (MethodBase)f.GetValue(null)).ToList();
            // Pins the exact number of hooked targets; adding a MethodInfo field to GameApi means
            // changing this count or listing the field in _invoked.
            Assert.Equal(29, targets.Count);
            Assert.All(targets, t => Assert.Contains(t, patched));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("All window capture patches applied"));
            Assert.DoesNotContain(ManualLogSource.Lines, l => l.Contains("Failed to patch"));

            Assert.True(Game.Find<RectTransform>("TEWR_Sidebar"));
            Assert.True(Game.Find<RectTransform>("TEWR_OutputBar"));
            Assert.NotNull(EditorWindows.FindTracked("main"));
            Assert.NotNull(EditorWindows.FindTracked("lib.util"));
        }
    }
}
