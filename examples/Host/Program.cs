// The start: plays the loader's and the game's part around the plug-in, and no more.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public static class Host
{
    /// <summary>Builds the game's scene, loads the plug-in as the loader would, then loads the save folder.</summary>
    public static MainSim Start(string saveDir)
    {
        MainSim sim = GameScene.Build();
        // The loader: the [BepInPlugin] class of the plug-in's assembly goes on a GameObject, which runs its Awake.
        Type plugin = Assembly.Load("TheEditorWasReplaced").GetTypes()
            .First(t => t.GetCustomAttributes(typeof(BepInPlugin), false).Length > 0);
        new GameObject("BepInEx_Manager").AddComponent(plugin);
        OptionHolder.LoadOptions();
        OptionHolder.SetOption("activeSave", Path.GetFullPath(saveDir));
        Saver.Load(sim);
        return sim;
    }

    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Host.exe <save folder> [frames]");
            return 2;
        }
        MainSim sim = Start(args[0]);
        EngineLoop.Run(args.Length > 1 ? int.Parse(args[1]) : 60);
        Saver.Save(sim);
        return 0;
    }
}
