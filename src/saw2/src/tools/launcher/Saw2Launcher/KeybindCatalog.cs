using System;
using System.Collections.Generic;
using System.Linq;

namespace Saw2Launcher.Services;

/// <summary>One keyboard bind of mouse + keyboard mode: the pad control it drives and its default keys.</summary>
public sealed record KeybindEntry(string Cvar, string GroupKey, string LabelKey, string DefaultKeys);

/// <summary>Keyboard binds passed to saw2.exe as <c>--keybind_*</c> when MnkMode is on.</summary>
public static class KeybindCatalog
{
    public static IReadOnlyList<KeybindEntry> All { get; } =
    [
        Bind("input.group.move", "lstick_up", "W"),
        Bind("input.group.move", "lstick_down", "S"),
        Bind("input.group.move", "lstick_left", "A"),
        Bind("input.group.move", "lstick_right", "D"),
        Bind("input.group.move", "lstick_press", "LeftShift"),
        Bind("input.group.look", "rstick_up", "Up"),
        Bind("input.group.look", "rstick_down", "Down"),
        Bind("input.group.look", "rstick_left", "Left"),
        Bind("input.group.look", "rstick_right", "Right"),
        Bind("input.group.look", "rstick_press", "C"),
        Bind("input.group.face", "a", "Space"),
        Bind("input.group.face", "b", "Backspace"),
        Bind("input.group.face", "x", "R"),
        Bind("input.group.face", "y", "F"),
        Bind("input.group.shoulders", "lt", "Q"),
        Bind("input.group.shoulders", "rt", "E"),
        Bind("input.group.shoulders", "lb", "Z"),
        Bind("input.group.shoulders", "rb", "X"),
        Bind("input.group.dpad", "dpad_up", "1"),
        Bind("input.group.dpad", "dpad_down", "2"),
        Bind("input.group.dpad", "dpad_left", "3"),
        Bind("input.group.dpad", "dpad_right", "4"),
        Bind("input.group.system", "back", "Tab"),
        Bind("input.group.system", "start", "Enter"),
        Bind("input.group.system", "guide", "Home"),
    ];

    /// <summary>Entries grouped by their locale group key, in catalog order.</summary>
    public static IEnumerable<IGrouping<string, KeybindEntry>> ByGroup() => All.GroupBy(e => e.GroupKey);

    /// <summary>A new Cvar → default keys map that the caller may change.</summary>
    public static Dictionary<string, string> DefaultMap() =>
        All.ToDictionary(e => e.Cvar, e => e.DefaultKeys, StringComparer.OrdinalIgnoreCase);

    private static KeybindEntry Bind(string groupKey, string name, string defaultKeys) =>
        new("keybind_" + name, groupKey, "input.bind." + name, defaultKeys);
}
