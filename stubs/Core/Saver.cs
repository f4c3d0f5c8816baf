// Stand-in for the game's own code: the save folder, its watcher for outside edits, and the output log.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

public static class Saver
{
    static string currentJson = "{\"version\":1}";

    public static string GetPathOfSaveDirectory(string saveName) => Path.Combine(Helper.persistentDataPath, "Saves", saveName);

    internal static string ActiveDirectory => GetPathOfSaveDirectory(OptionHolder.GetString("activeSave", "Save0"));

    // Closes the windows of the save before, reads the active save and opens a window for each top-level code file.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Load(MainSim mainSim)
    {
        foreach (CodeWindow window in mainSim.workspace.codeWindows.Values.ToList())
            mainSim.workspace.RemoveWindow(window);
        string dir = ActiveDirectory;
        string file = Path.Combine(dir, "save.json");
        currentJson = File.Exists(file) ? File.ReadAllText(file) : "{\"version\":1}";
        Directory.CreateDirectory(dir);
        foreach (string path in Directory.GetFiles(dir, "*.py").Where(p => Path.GetExtension(p) == ".py").OrderBy(p => p, StringComparer.Ordinal))
            mainSim.workspace.OpenCodeWindow(Path.GetFileNameWithoutExtension(path));
        CodeFileWatcher.Instance = new CodeFileWatcher();
        if (OptionHolder.GetString("file watcher", "enabled") == "enabled")
            CodeFileWatcher.Instance.StartFileWatcher(dir);
    }

    public static void Save(MainSim mainSim)
    {
        string dir = ActiveDirectory;
        Directory.CreateDirectory(dir);
        WriteSaveGame(GetCurrentSaveGameJson(), dir);
        WriteCodeFiles(mainSim.workspace.codeWindows.ToDictionary(p => p.Key, p => p.Value.CodeInput.text), dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WriteSaveGame(string json, string savePath)
    {
        File.WriteAllText(Path.Combine(savePath, "save.json"), json);
        currentJson = json;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WriteCodeFiles(Dictionary<string, string> code, string savePath)
    {
        foreach (KeyValuePair<string, string> file in code)
            File.WriteAllText(Path.Combine(savePath, file.Key + ".py"), file.Value);
    }

    public static string GetCurrentSaveGameJson() => currentJson;
}

// Picks up code files edited outside the game; the changes are applied on the main thread.
public class CodeFileWatcher
{
    public static CodeFileWatcher Instance;
    FileSystemWatcher watcher;
    ConcurrentQueue<string> changed = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFileWatcher(string path)
    {
        watcher = new FileSystemWatcher(path, "*.py");
        watcher.Changed += OnFileChanged;
        watcher.Created += OnFileChanged;
        watcher.Deleted += OnFileChanged;
        watcher.Renamed += OnFileChanged;
        watcher.EnableRaisingEvents = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        string dir = Path.GetFullPath(Path.GetDirectoryName(e.FullPath)).TrimEnd(Path.DirectorySeparatorChar);
        if (e.ChangeType != WatcherChangeTypes.Deleted && dir == Path.GetFullPath(watcher.Path).TrimEnd(Path.DirectorySeparatorChar))
            changed.Enqueue(Path.GetFileNameWithoutExtension(e.FullPath));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyCodeChanges()
    {
        while (changed.TryDequeue(out string key))
        {
            string path = Path.Combine(watcher.Path, key + ".py");
            if (!MainSim.Inst.workspace.codeWindows.TryGetValue(key, out CodeWindow window) || !File.Exists(path))
                continue;
            try
            {
                window.CodeInput.text = File.ReadAllText(path);
            }
            catch (IOException)
            {
                continue; // still being written; its next change event brings it back
            }
            window.UpdateTokens();
        }
    }
}

// The output log: kept as lines and mirrored to output.txt.
public class Logger
{
    public event Action OnOutputChanged;
    public List<string> lines = new();

    static string OutputPath
    {
        get
        {
            Directory.CreateDirectory(Helper.persistentDataPath);
            return Path.Combine(Helper.persistentDataPath, "output.txt");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteLog(string message)
    {
        lines.AddRange(message.Split('\n'));
        File.AppendAllText(OutputPath, message + "\n");
        OnOutputChanged?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear()
    {
        lines.Clear();
        File.WriteAllText(OutputPath, "");
        OnOutputChanged?.Invoke();
    }

    public string GetOutputString() => string.Join("\n", lines);
}
