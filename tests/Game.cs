using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheEditorWasReplaced.Tests
{
    /// <summary>The game with the plug-in, started once for the whole run as the start does.</summary>
    internal static class Game
    {
        private static MainSim _sim;

        public static string SaveDir { get; private set; }

        public static MainSim Sim
        {
            get
            {
                if (_sim == null)
                {
                    Application.persistentDataPath = NewFolder();
                    SaveDir = NewSave(("main.py", "x = 1\n"), ("lib/util.py", "def helper():\n  return 2\n"));
                    _sim = Host.Start(SaveDir);
                    EngineLoop.Run(2);
                }
                return _sim;
            }
        }

        public static Workspace Workspace => Sim.workspace;

        public static CodeWindow Window(string key) => Workspace.codeWindows[key];

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tewr-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A save folder holding the given files (slash-separated paths).</summary>
        public static string NewSave(params (string path, string text)[] files)
        {
            string dir = NewFolder();
            foreach (var (path, text) in files)
            {
                string full = Path.Combine(dir, path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                File.WriteAllText(full, text);
            }
            return dir;
        }

        /// <summary>Loads another save folder, as choosing a save in the game does.</summary>
        public static void Load(string saveDir)
        {
            MainSim sim = Sim;
            OptionHolder.SetOption("activeSave", saveDir);
            Saver.Load(sim);
            EngineLoop.Run(2);
        }

        /// <summary>
        /// Starts the game with the plug-in anew, as the start does, in an app domain of its own on
        /// the given data and save folders and this domain's platform; runs two frames, then `check`
        /// there, and returns its result.
        /// </summary>
        public static object StartApart(string dataDir, string saveDir, Func<object> check)
        {
            AppDomain domain = AppDomain.CreateDomain("start", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                domain.SetData("start", new object[] { dataDir, saveDir, check, Application.platform });
                domain.DoCallBack(() =>
                {
                    var start = (object[])AppDomain.CurrentDomain.GetData("start");
                    Application.persistentDataPath = (string)start[0];
                    Application.platform = (RuntimePlatform)start[3];
                    Host.Start((string)start[1]);
                    EngineLoop.Run(2);
                    AppDomain.CurrentDomain.SetData("result", ((Func<object>)start[2])());
                });
                return domain.GetData("result");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public static T Find<T>(string name) where T : Component =>
            Resources.FindObjectsOfTypeAll<T>().First(c => c.name == name);
    }
}
