// Stand-in for the Unity engine: Input (played by the host), Time, Application and JsonUtility.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Holds the host-played input, a fixed-step frame clock, platform settings and a small JSON
    /// writer. The KeyCode values here are a short list numbered from zero rather than Unity's
    /// values, so casting a KeyCode to int gives different numbers than in Unity.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, Home, End, PageUp, PageDown,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        // Settable by the host; the scroll delta lasts one frame.
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        // Stand-in only: the key goes down this frame and stays held until released.
        public static void PressKey(KeyCode key)
        {
            held.Add(key);
            down.Add(key);
        }

        // Stand-in only: no keys, mouse at the origin.
        public static void Reset()
        {
            held.Clear();
            EndFrame();
            mousePosition = Vector3.zero;
        }

        internal static void EndFrame()
        {
            down.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, LinuxPlayer, LinuxEditor }

    public static class Application
    {
        // Both settable by the host.
        public static RuntimePlatform platform { get; set; } =
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;
        public static string persistentDataPath { get; set; } =
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "persistent-data")).FullName;
    }

    public static class JsonUtility
    {
        // Public fields of strings, numbers and bools, on one line.
        public static string ToJson(object obj)
        {
            var json = new StringBuilder("{");
            // Writes only public fields, whereas Unity also writes [SerializeField] private
            // fields, nested objects and arrays.
            foreach (var f in obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (f.IsNotSerialized)
                    continue;
                if (json.Length > 1)
                    json.Append(',');
                Quote(json, f.Name).Append(':');
                var value = f.GetValue(obj);
                if (f.FieldType == typeof(string))
                    Quote(json, (string)value ?? "");
                else if (value is bool b)
                    json.Append(b ? "true" : "false");
                else if (value is float || value is double)
                    json.Append(((IFormattable)value).ToString("R", CultureInfo.InvariantCulture));
                else if (value is Enum)
                    json.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                else
                    json.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            return json.Append('}').ToString();
        }

        static StringBuilder Quote(StringBuilder json, string s)
        {
            json.Append('"');
            foreach (var c in s)
            {
                if (c == '"' || c == '\\')
                    json.Append('\\').Append(c);
                else if (c == '\n')
                    json.Append("\\n");
                else if (c < ' ')
                    json.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    json.Append(c);
            }
            return json.Append('"');
        }
    }
}
