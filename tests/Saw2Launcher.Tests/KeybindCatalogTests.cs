using System.Linq;
using Saw2Launcher.Models;
using Saw2Launcher.Services;
using Xunit;

namespace Saw2Launcher.Tests;

public class KeybindCatalogTests
{
    [Fact]
    public void Mouse_and_keyboard_mode_emits_the_binds_with_user_overrides()
    {
        var settings = new LauncherSettings { MnkMode = true, MnkMouse = false };
        settings.Keybinds["keybind_a"] = " E ";

        var args = settings.ToProcessArguments();

        foreach (var entry in KeybindCatalog.All.Where(e => e.Cvar != "keybind_a"))
            Assert.Contains($"--{entry.Cvar}={entry.DefaultKeys}", args);
        Assert.Contains("--keybind_a=E", args);
        Assert.DoesNotContain("--keybind_a=Space", args);
        Assert.Equal(KeybindCatalog.All.Count, args.Count(a => a.StartsWith("--keybind_")));
    }

    [Fact]
    public void Mouse_look_drops_the_right_stick_binds_and_pad_mode_drops_all()
    {
        var mouseLook = new LauncherSettings { MnkMode = true, MnkMouse = true }.ToProcessArguments();
        Assert.Contains("--keybind_lstick_up=W", mouseLook);
        Assert.DoesNotContain(mouseLook, a => a.StartsWith("--keybind_rstick_"));

        var pad = new LauncherSettings { MnkMode = false }.ToProcessArguments();
        Assert.DoesNotContain(pad, a => a.StartsWith("--keybind_"));
    }

    [Fact]
    public void Every_row_and_group_has_an_english_text()
    {
        foreach (var entry in KeybindCatalog.All)
        {
            Assert.NotEqual(entry.LabelKey, LauncherLocale.En[entry.LabelKey]);
            Assert.NotEqual(entry.GroupKey, LauncherLocale.En[entry.GroupKey]);
        }
    }
}
