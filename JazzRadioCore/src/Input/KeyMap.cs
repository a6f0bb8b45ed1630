using System.Globalization;

namespace JazzRadio.Core.Input;

/// <summary>
/// Maps the human-readable key names used in the config (<c>["NumPad7"]</c>, <c>["F8"]</c>,
/// <c>["Alpha0"]</c>) to the Win32 virtual-key codes polled by the input layer. Unknown names
/// map to <see cref="None"/>, which disables the hotkey.
/// </summary>
public static class KeyMap
{
    /// <summary>Virtual-key code meaning "no key" (binding disabled).</summary>
    public const int None = 0;

    /// <summary>Looks up the virtual-key code for a name; false (with <see cref="None"/>) when the name is unknown.</summary>
    public static bool TryParse(string name, out int virtualKey)
    {
        virtualKey = None;
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // Only surrounding whitespace is ignored, and names match regardless of case. For example,
        // " f8 " resolves to 0x77.
        return Named.TryGetValue(name.Trim(), out virtualKey);
    }

    private static readonly IReadOnlyDictionary<string, int> Named = BuildNamed();

    private static Dictionary<string, int> BuildNamed()
    {
        // The case-insensitive comparer also makes the generated "A" and "a" the same entry.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["None"] = None,
            ["PageUp"] = 0x21,
            ["PageDown"] = 0x22,
            ["End"] = 0x23,
            ["Home"] = 0x24,
            ["Left"] = 0x25,
            ["Up"] = 0x26,
            ["Right"] = 0x27,
            ["Down"] = 0x28,
            ["Insert"] = 0x2D,
            ["Delete"] = 0x2E,
            ["Pause"] = 0x13,
            ["ScrollLock"] = 0x91,
            ["Multiply"] = 0x6A,
            ["Add"] = 0x6B,
            ["Subtract"] = 0x6D,
            ["Divide"] = 0x6F,
            ["Equals"] = 0xBB,
            ["Minus"] = 0xBD,
            ["LeftBracket"] = 0xDB,
            ["RightBracket"] = 0xDD,
        };

        for (var i = 1; i <= 24; i++)
        {
            // F1 to F24 map onto consecutive codes starting at 0x70. For example, F8 is 0x77.
            map[$"F{i}"] = 0x70 + i - 1;
        }

        for (var c = 'A'; c <= 'Z'; c++)
        {
            // The letter codes equal the uppercase ASCII values.
            map[c.ToString()] = c;
        }

        for (var n = 0; n <= 9; n++)
        {
            // Bare digits and Alpha digits both map to the top-row keys. Keypad and NumPad digits
            // both map to the numeric keypad keys.
            map[n.ToString(CultureInfo.InvariantCulture)] = 0x30 + n;
            map[$"Alpha{n}"] = 0x30 + n;
            map[$"Keypad{n}"] = 0x60 + n;
            map[$"NumPad{n}"] = 0x60 + n;
        }

        return map;
    }
}
