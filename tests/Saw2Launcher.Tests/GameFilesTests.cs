using System.Globalization;
using System.IO;
using System.Linq;
using Saw2Launcher.Models;
using Saw2Launcher.Services;
using Xunit;

namespace Saw2Launcher.Tests;

public class GameFilesTests
{
    [Fact]
    public void Languages_are_detected_from_the_cooked_packs_on_the_disc()
    {
        using var folders = new TestFolders();
        folders.Write("SAW2GAME/CookedXenon/Startup_INT.xxx");
        folders.Write("SAW2GAME/CookedXenon/Startup_DEU.xxx");
        folders.Write("SAW2GAME/Movies/Movie_Logo_ITA.txt");

        var detected = LanguageCatalog.DetectFromGameRoot(folders.Temp);

        Assert.Equal(new[] { (1u, "en", "INT"), (3u, "de", "DEU") },
            detected.Select(l => (l.Id, l.Code, l.StartupToken)));
        Assert.Empty(LanguageCatalog.DetectFromGameRoot(Path.Combine(folders.Temp, "missing")));
    }

    [Fact]
    public void Os_language_is_preferred_when_on_the_disc_else_english()
    {
        var detected = new[]
        {
            new DetectedLanguage { Id = 1, Code = "en" },
            new DetectedLanguage { Id = 3, Code = "de" },
        };
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal(3u, LanguageCatalog.PreferForOs(detected));
            CultureInfo.CurrentUICulture = new CultureInfo("ja-JP");
            Assert.Equal(1u, LanguageCatalog.PreferForOs(detected));
            Assert.Equal(3u, LanguageCatalog.PreferForOs(detected[1..]));
            Assert.Equal(1u, LanguageCatalog.PreferForOs([]));
        }
        finally
        {
            CultureInfo.CurrentUICulture = previous;
        }
    }

    [Fact]
    public void Restore_puts_back_set_aside_boot_logos_without_overwriting()
    {
        using var folders = new TestFolders();
        folders.Write("SAW2GAME/Movies/Logo.bik.bak", "logo");
        folders.Write("SAW2GAME/Movies/Intro.bik.bak", "old intro");
        var intro = folders.Write("SAW2GAME/Movies/Intro.bik", "intro");

        BootLogoSkip.Restore(folders.Temp);

        var movies = Path.Combine(folders.Temp, "SAW2GAME", "Movies");
        Assert.Equal("logo", File.ReadAllText(Path.Combine(movies, "Logo.bik")));
        Assert.False(File.Exists(Path.Combine(movies, "Logo.bik.bak")));
        Assert.Equal("intro", File.ReadAllText(intro));
        Assert.Equal("old intro", File.ReadAllText(intro + ".bak"));
    }
}
