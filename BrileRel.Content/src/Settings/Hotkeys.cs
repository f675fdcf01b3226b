using System.Globalization;
using System.Text;

namespace BrileRel.Content.Settings;

/// <summary>
/// One shortcut: a key by the name input gives it (<c>a</c>, <c>5</c>, <c>f1</c>, <c>=</c>,
/// <c>escape</c>, <c>space</c>, <c>up</c> ...) and the modifiers held with it.
/// </summary>
public sealed record Hotkey(string Key, bool Ctrl = false, bool Shift = false, bool Alt = false)
{
    /// <summary>A shortcut as the file writes it, the modifiers first: <c>ctrl+alt+1</c>.</summary>
    public static Hotkey Parse(string text)
    {
        string[] parts = text.Trim().ToLowerInvariant().Split('+');
        string key = parts[^1].Trim();
        string[] modifiers = [.. parts[..^1].Select(part => part.Trim())];
        if (key.Length == 0 || modifiers.Any(part => part is not ("ctrl" or "shift" or "alt")))
        {
            throw new InvalidDataException($"'{text}' is not a key with ctrl, shift or alt before it.");
        }

        return new Hotkey(key, modifiers.Contains("ctrl"), modifiers.Contains("shift"), modifiers.Contains("alt"));
    }

    /// <summary>The shortcut as <see cref="Parse"/> reads it.</summary>
    public override string ToString() =>
        (Ctrl ? "ctrl+" : string.Empty) + (Alt ? "alt+" : string.Empty) + (Shift ? "shift+" : string.Empty) + Key;
}

/// <summary>
/// The shortcut bound to each action, hotkeys.yaml beside the settings file; an action the file
/// does not name keeps its default.
/// </summary>
public sealed class Hotkeys
{
    /// <summary>Every action with its default shortcut, in the order the file lists them.</summary>
    public static IReadOnlyList<(string Name, Hotkey Key)> Defaults { get; } = BuildDefaults();

    private readonly Dictionary<string, Hotkey> _keys;

    /// <summary>The default shortcuts.</summary>
    public Hotkeys()
        : this(Defaults.ToDictionary(pair => pair.Name, pair => pair.Key, StringComparer.Ordinal))
    {
    }

    private Hotkeys(Dictionary<string, Hotkey> keys) => _keys = keys;

    /// <summary>The action's shortcut, or nothing for an action without one.</summary>
    public Hotkey? this[string action] => _keys.GetValueOrDefault(action);

    /// <summary>A copy to change without changing these.</summary>
    public Hotkeys Copy() => new(new Dictionary<string, Hotkey>(_keys, StringComparer.Ordinal));

    /// <summary>Binds the action to the shortcut.</summary>
    public void Assign(string action, Hotkey key) => _keys[action] = key;

    /// <summary>The shortcuts in the file; the defaults when there is none.</summary>
    public static Hotkeys Load(string path)
    {
        Hotkeys hotkeys = new();
        if (!File.Exists(path))
        {
            return hotkeys;
        }

        foreach ((string action, object? value) in SettingsYaml.Parse(File.ReadAllText(path)))
        {
            // A key written without quotes, such as 1, reads as a number.
            string? text = value switch
            {
                string written => written,
                decimal number => number.ToString(CultureInfo.InvariantCulture),
                _ => null,
            };
            if (text is not null)
            {
                hotkeys._keys[action] = Hotkey.Parse(text);
            }
        }

        return hotkeys;
    }

    /// <summary>Writes the file, every action on a line of its own, creating its folder when there is none.</summary>
    public void Save(string path)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (folder is not null)
        {
            Directory.CreateDirectory(folder);
        }

        StringBuilder text = new(
            """
            # BrileRel hotkeys. One action a line: the key, after ctrl+, alt+ and shift+ as held.
            # Delete this file to go back to the default keys.

            """);
        // The defaults' order first, then any other action the file was read with, in the order
        // they were added.
        foreach ((string action, Hotkey key) in _keys)
        {
            text.Append(CultureInfo.InvariantCulture, $"{action}: {SettingsYaml.Quote(key.ToString())}\n");
        }

        File.WriteAllText(path, text.ToString());
    }

    private static List<(string Name, Hotkey Key)> BuildDefaults()
    {
        List<(string, string)> keys =
        [
            ("ingame_jukebox", "j"),
            ("ingame_openFirstMessage", "c"),
            ("ingame_quickSave", "alt+shift+s"),
            ("ingame_quickLoad", "alt+shift+l"),
            ("ingame_showCheatWindow", "f11"),
            // Space also pauses, except while an object being placed turns.
            ("ingame_rotateobject", "space"),
            ("ingame_sellPickedUpItem", "delete"),
            ("ingame_patient_gohome", "ctrl+h"),
            ("ingame_pause", "p"),
            // 6 is the secret speed.
            ("ingame_gamespeed_slowest", "1"),
            ("ingame_gamespeed_slower", "2"),
            ("ingame_gamespeed_normal", "3"),
            ("ingame_gamespeed_max", "4"),
            ("ingame_gamespeed_thensome", "5"),
            ("ingame_gamespeed_speedup", "z"),
            ("ingame_scroll_up", "up"),
            ("ingame_scroll_down", "down"),
            ("ingame_scroll_left", "left"),
            ("ingame_scroll_right", "right"),
            ("ingame_zoom_in", "="),
            ("ingame_zoom_in_more", "shift+="),
            ("ingame_zoom_out", "-"),
            ("ingame_zoom_out_more", "shift+-"),
            ("ingame_reset_zoom", "ctrl+0"),
            ("ingame_toggleAnnouncements", "alt+a"),
            ("ingame_toggleSounds", "alt+s"),
            ("ingame_toggleMusic", "alt+m"),
            ("ingame_toggleAdvisor", "shift+a"),
            ("ingame_setTransparent", "x"),
            ("ingame_toggleTransparent", "shift+x"),
            // The windows' own titles name these keys.
            ("ingame_panel_bankManager", "f1"),
            ("ingame_panel_bankStats", "f2"),
            ("ingame_panel_staffManage", "shift+f3"),
            ("ingame_panel_townMap", "f4"),
            ("ingame_panel_casebook", "f5"),
            ("ingame_panel_research", "f6"),
            ("ingame_panel_status", "f7"),
            ("ingame_panel_charts", "f8"),
            ("ingame_panel_policy", "f9"),
            ("ingame_panel_machineMenu", "f10"),
            ("ingame_panel_adviserHistory", "f12"),
            ("ingame_panel_buildRoom", "b"),
            ("ingame_panel_hireStaff", "y"),
            ("ingame_panel_casebook_alt02", "shift+f5"),
            ("ingame_restartLevel", "shift+r"),
            ("ingame_saveMenu", "ctrl+s"),
            ("global_screenshot", "ctrl+p"),
            ("global_fullscreen_toggle", "alt+return"),
            ("global_releaseMouse", "ctrl+f10"),
            ("global_resetApp", "shift+f10"),
            ("global_showLuaConsole", "shift+f12"),
            ("global_pause_movie", "space"),
            ("global_stop_movie", "escape"),
            ("global_stop_movie_alt", "return"),
        ];
        // Camera positions 1 to 9 and 0: alt recalls one, ctrl+alt stores it.
        foreach (char digit in "1234567890")
        {
            keys.Add(($"ingame_storePosition_{digit}", $"ctrl+alt+{digit}"));
        }

        foreach (char digit in "1234567890")
        {
            keys.Add(($"ingame_recallPosition_{digit}", $"alt+{digit}"));
        }

        return [.. keys.Select(pair => (pair.Item1, Hotkey.Parse(pair.Item2)))];
    }
}
