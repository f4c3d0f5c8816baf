// Stand-in for the game's own code: the settings, their values and key bindings.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class OptionSO : ScriptableObject
{
    public string optionName;
    public OptionUI optionUI;
    public string tooltip;
    public string defaultValue;
    public string category;
    public float importance;
    public virtual Type ValueType => typeof(string);
}

public class CycleOptionSO : OptionSO
{
    public List<string> options = new();
}

public class KeyBindOptionSO : OptionSO
{
}

public class SliderOptionSO : OptionSO
{
    public float min, max, stepSize;
    public override Type ValueType => typeof(float);
}

public class DropdownOptionSO : OptionSO
{
    public List<string> options = new();
}

public class OptionUI : MonoBehaviour
{
}

public class CycleOptionUI : OptionUI
{
}

public class KeyBindOptionUI : OptionUI
{
}

public class SliderOptionUI : OptionUI
{
}

public class DropdownOptionUI : OptionUI
{
}

public static class OptionHolder
{
    public static Dictionary<string, object> options = new();
    public static event Action<string> OnOptionChanged;

    public static string GetString(string name, string defaultValue)
    {
        return options.TryGetValue(name, out object value) && value != null
            ? Convert.ToString(value, CultureInfo.InvariantCulture)
            : defaultValue;
    }

    public static float GetFloat(string name, float defaultValue)
    {
        if (!options.TryGetValue(name, out object value))
            return defaultValue;
        if (value is float number)
            return number;
        return value is string text && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            ? number
            : defaultValue;
    }

    public static void SetOption(string name, object value)
    {
        options[name] = value;
        OnOptionChanged?.Invoke(name);
    }

    public static KeyCombination GetKeyCombination(string name)
    {
        return new KeyCombination(GetString(name, null)
            ?? GetAllOptions().FirstOrDefault(o => o.optionName == name)?.defaultValue);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IEnumerable<OptionSO> GetAllOptions() => Resources.LoadAll<OptionSO>("Options/");

    // Defaults for the game's options, then the values saved in options.txt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadOptions()
    {
        OptionSO[] own = Resources.LoadAll<OptionSO>("Options/");
        foreach (OptionSO option in own)
        {
            if (!options.ContainsKey(option.optionName) && ValueOfString(option.defaultValue, option.ValueType) is object value)
                options[option.optionName] = value;
        }
        string path = Path.Combine(Helper.persistentDataPath, "options.txt");
        if (!File.Exists(path))
            return;
        foreach (string line in File.ReadAllLines(path))
        {
            string[] parts = line.Split(new[] { " = " }, StringSplitOptions.None);
            OptionSO option = parts.Length == 2 ? own.FirstOrDefault(o => o.optionName == parts[0]) : null;
            if (option != null && ValueOfString(parts[1], option.ValueType) is object value)
                options[option.optionName] = value;
        }
    }

    public static object ValueOfString(string value, Type type)
    {
        if (type == typeof(float))
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : null;
        return value;
    }
}

// A key binding such as "Ctrl K", "Shift Tab" or "Escape": modifiers and one key.
public class KeyCombination
{
    public bool ctrl, shift, alt;
    public KeyCode key;
    public bool hasKey;

    public KeyCombination(string text)
    {
        foreach (string part in (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "Ctrl")
                ctrl = true;
            else if (part == "Shift")
                shift = true;
            else if (part == "Alt")
                alt = true;
            else
                hasKey = char.IsLetter(part[0]) && Enum.TryParse(part, out key) && Enum.IsDefined(typeof(KeyCode), key);
        }
    }

    public bool IsKeyPressed(bool exclusive)
    {
        if (!hasKey || !Input.GetKeyDown(key))
            return false;
        bool c = Held(KeyCode.LeftControl, KeyCode.RightControl);
        bool s = Held(KeyCode.LeftShift, KeyCode.RightShift);
        bool a = Held(KeyCode.LeftAlt, KeyCode.RightAlt);
        if (ctrl && !c || shift && !s || alt && !a)
            return false;
        return !exclusive || c == ctrl && s == shift && a == alt;
    }

    static bool Held(KeyCode left, KeyCode right) => Input.GetKey(left) || Input.GetKey(right);
}

public static class Helper
{
    public static string persistentDataPath => Application.persistentDataPath;
}
