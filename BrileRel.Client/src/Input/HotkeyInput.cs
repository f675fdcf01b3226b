using BrileRel.Content.Settings;
using KbKeys = Microsoft.Xna.Framework.Input.Keys;
using KeyboardState = Microsoft.Xna.Framework.Input.KeyboardState;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace BrileRel.Client.Input;

/// How a captured key is named, and whether a shortcut is pressed or held.
internal static class HotkeyInput
{
    /// <summary>
    /// Reverse of KeyName: every name it yields maps back to the same key, and unknown names give
    /// null.
    /// </summary>
    public static Keys? ToKeys(string name)
    {
        // Invariant lowering, so "A" and "a" name the same key whatever the culture.
        string n = name.ToLowerInvariant();
        // Letters, digits and F1 to F12 are reached by offset, so each block of Keys must stay
        // contiguous; "c" is A + 2.
        if (n.Length == 1 && n[0] is >= 'a' and <= 'z') return (KbKeys)((int)KbKeys.A + (n[0] - 'a'));
        if (n.Length == 1 && n[0] is >= '0' and <= '9') return (KbKeys)((int)KbKeys.D0 + (n[0] - '0'));
        if (n.Length == 1 && n[0] == '=') return KbKeys.OemPlus;
        if (n.Length == 1 && n[0] == '-') return KbKeys.OemMinus;
        // "f" alone or "f13" fails here and falls through to null; "f5" is F1 + 4.
        if (n[0] == 'f' && int.TryParse(n[1..], out int f) && f is >= 1 and <= 12) return (KbKeys)((int)KbKeys.F1 + (f - 1));
        return n switch
        {
            "escape" => KbKeys.Escape, "return" => KbKeys.Enter, "space" => KbKeys.Space,
            "tab" => KbKeys.Tab, "delete" => KbKeys.Delete, "backspace" => KbKeys.Back,
            "up" => KbKeys.Up, "down" => KbKeys.Down, "left" => KbKeys.Left, "right" => KbKeys.Right,
            _ => null,
        };
    }

    /// The name an input gives to one captured key; null for one it cannot take as a shortcut.
    public static string? KeyName(Keys key) => key switch
    {
        >= KbKeys.A and <= KbKeys.Z => ((char)('a' + (key - KbKeys.A))).ToString(),
        >= KbKeys.D0 and <= KbKeys.D9 => ((char)('0' + (key - KbKeys.D0))).ToString(),
        >= KbKeys.F1 and <= KbKeys.F12 => "f" + ((key - KbKeys.F1) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
        KbKeys.OemPlus => "=",
        KbKeys.OemMinus => "-",
        KbKeys.Escape => "escape", KbKeys.Enter => "return", KbKeys.Space => "space",
        KbKeys.Tab => "tab", KbKeys.Delete => "delete", KbKeys.Back => "backspace",
        KbKeys.Up => "up", KbKeys.Down => "down", KbKeys.Left => "left", KbKeys.Right => "right",
        _ => null,
    };

    /// The shortcut a keyboard holds right now: the key just pressed and whichever modifiers
    /// are down with it. Null until that key is one the input names.
    public static Hotkey? Captured(KeyboardState keys, KeyboardState previous)
    {
        // The first nameable key that was not down last frame wins; a held key or a lone modifier
        // never captures.
        foreach (KbKeys key in keys.GetPressedKeys())
        {
            if (previous.IsKeyDown(key)) continue;
            string? name = KeyName(key);
            if (name != null)
                return new Hotkey(name,
                    Ctrl: keys.IsKeyDown(KbKeys.LeftControl) || keys.IsKeyDown(KbKeys.RightControl),
                    Shift: keys.IsKeyDown(KbKeys.LeftShift) || keys.IsKeyDown(KbKeys.RightShift),
                    Alt: keys.IsKeyDown(KbKeys.LeftAlt) || keys.IsKeyDown(KbKeys.RightAlt));
        }
        return null;
    }

    /// <summary>
    /// Exact match: an extra modifier held stops the shortcut, and the left and right key of each
    /// modifier count alike.
    /// </summary>
    public static bool ModifiersHeld(Hotkey hotkey, KeyboardState keys) =>
        hotkey.Ctrl == (keys.IsKeyDown(KbKeys.LeftControl) || keys.IsKeyDown(KbKeys.RightControl))
        && hotkey.Shift == (keys.IsKeyDown(KbKeys.LeftShift) || keys.IsKeyDown(KbKeys.RightShift))
        && hotkey.Alt == (keys.IsKeyDown(KbKeys.LeftAlt) || keys.IsKeyDown(KbKeys.RightAlt));

    /// Whether a shortcut has been pressed this frame: its key pressed, its modifiers held.
    public static bool Pressed(Hotkey? hotkey, KeyboardState keys, Func<Keys, bool> pressed) =>
        hotkey != null && ToKeys(hotkey.Key) is { } k && pressed(k) && ModifiersHeld(hotkey, keys);

    /// Whether a shortcut is held this frame: its key down, its modifiers too.
    public static bool Held(Hotkey? hotkey, KeyboardState keys) =>
        hotkey != null && ToKeys(hotkey.Key) is { } k && keys.IsKeyDown(k) && ModifiersHeld(hotkey, keys);
}
