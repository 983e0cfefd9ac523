using Saw2Launcher.Services;
using Xunit;

namespace Saw2Launcher.Tests;

public class StatusAndLocaleTests
{
    [Fact]
    public void Describe_reports_the_dlls_that_are_next_to_the_game()
    {
        using var folders = new TestFolders();
        folders.Write("amd_fidelityfx_upscaler_dx12.dll");
        folders.Write("nvngx_dlss.dll");

        var report = UpscalerStatus.Describe(folders.Temp);

        Assert.Contains("AMD FidelityFX upscaler: yes  loader: no", report);
        Assert.Contains("AMD FidelityFX frame gen: no", report);
        Assert.Contains("NVIDIA DLSS (nvngx_dlss): yes  Streamline: no", report);
        Assert.Contains("DLSS Frame Gen: no", report);
        Assert.Contains("Intel XeSS: no", report);
    }

    [Fact]
    public void Game_language_id_picks_the_locale_and_missing_keys_fall_back()
    {
        var de = LauncherLocale.FromGameLanguageId(3);

        Assert.Equal("de", de.Code);
        Assert.Equal("ERWEITERT", de["nav.advanced"]);
        Assert.Equal(LauncherLocale.En["home.quick"], de["home.quick"]);
        Assert.Equal("no.such.key", de["no.such.key"]);
        Assert.Same(LauncherLocale.En, LauncherLocale.FromGameLanguageId(99));
    }
}
