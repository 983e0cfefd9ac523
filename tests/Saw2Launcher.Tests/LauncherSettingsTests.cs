using System.IO;
using System.Linq;
using Saw2Launcher.Models;
using Xunit;

namespace Saw2Launcher.Tests;

public class LauncherSettingsTests
{
    [Fact]
    public void Save_then_load_keeps_the_values_and_bad_json_gives_defaults()
    {
        using var folders = new TestFolders();
        var path = Path.Combine(folders.Temp, "saw2", "launcher_settings.json");
        var saved = new LauncherSettings { UserLanguage = 4, OutputResolution = "1440p" };
        saved.Keybinds["keybind_a"] = "Enter";

        saved.Save(path);
        var loaded = LauncherSettings.Load(path);

        Assert.Equal(4u, loaded.UserLanguage);
        Assert.Equal("1440p", loaded.OutputResolution);
        Assert.Equal((2560, 1440), (loaded.WindowWidth, loaded.WindowHeight));
        Assert.Equal("Enter", loaded.Keybinds["keybind_a"]);

        var broken = folders.Write("broken.json", "{ not json");
        Assert.Equal(new LauncherSettings().OutputResolution, LauncherSettings.Load(broken).OutputResolution);
        Assert.Equal(1u, LauncherSettings.Load(broken).UserLanguage);
    }

    [Fact]
    public void Hdr_paper_white_is_clamped_and_only_sent_with_hdr()
    {
        Assert.Contains("--present_hdr_paper_white_nits=80",
            new LauncherSettings { PresentHdr = true, PresentHdrPaperWhiteNits = 10 }.ToProcessArguments());
        Assert.Contains("--present_hdr_paper_white_nits=1000",
            new LauncherSettings { PresentHdr = true, PresentHdrPaperWhiteNits = 5000 }.ToProcessArguments());
        var off = new LauncherSettings { PresentHdr = false, PresentHdrPaperWhiteNits = 300 }.ToProcessArguments();
        Assert.Contains("--no-present_hdr", off);
        Assert.DoesNotContain(off, a => a.StartsWith("--present_hdr_paper_white_nits"));
    }

    [Theory]
    [InlineData("fsr", true, true)]
    [InlineData("cas", false, true)]
    [InlineData("bilinear", false, false)]
    public void Upscaler_arguments_follow_the_present_effect(string effect, bool fsr, bool cas)
    {
        var args = new LauncherSettings { PresentEffect = effect }.ToProcessArguments();

        Assert.Equal(fsr, args.Any(a => a.StartsWith("--present_fsr_quality_mode=")));
        Assert.Equal(cas, args.Any(a => a.StartsWith("--present_cas_additional_sharpness=")));
    }

    [Fact]
    public void Extra_arguments_split_outside_quotes_and_skip_logos_adds_the_flag()
    {
        var args = new LauncherSettings
        {
            ExtraArgs = "--a=1  \"--b=two words\" --c",
            SkipBootLogos = true,
        }.ToProcessArguments();

        Assert.Equal(new[] { "--a=1", "--b=two words", "--c" }, args.TakeLast(3));
        Assert.Contains("--cl=-nostartupmovies", args);
        Assert.DoesNotContain("--cl=-nostartupmovies", new LauncherSettings().ToProcessArguments());
    }
}
