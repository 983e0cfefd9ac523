using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Saw2Launcher.Models;
using Xunit;

namespace Saw2Launcher.Tests;

public class QualityPresetTests
{
    [Fact]
    public void Quality_preset_high_applies_its_tier_and_unknown_names_give_balanced()
    {
        var high = new LauncherSettings();
        high.ApplyQualityPreset("high");
        Assert.Equal(("high", "1440p", "cas", 0.25, 5),
            (high.QualityPreset, high.InternalResolution, high.PresentEffect, high.CasAdditionalSharpness, high.AnisotropicOverride));

        var unknown = new LauncherSettings { InternalResolution = "720p", AnisotropicOverride = 1 };
        unknown.ApplyQualityPreset("ultra");
        Assert.Equal(("balanced", "1080p", "bilinear", 3),
            (unknown.QualityPreset, unknown.InternalResolution, unknown.PresentEffect, unknown.AnisotropicOverride));
    }

    [Fact]
    public void Every_quality_preset_in_the_window_is_known_to_the_settings()
    {
        var xaml = File.ReadAllText(Path.Combine(TestFolders.RepoRoot, "src", "Saw2Launcher", "MainWindow.xaml"));
        var combo = Regex.Match(xaml, "<ComboBox x:Name=\"CmbQualityPreset\".*?</ComboBox>", RegexOptions.Singleline).Value;
        var tags = Regex.Matches(combo, "Tag=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();

        Assert.Equal(3, tags.Count);
        foreach (var tag in tags)
        {
            var settings = new LauncherSettings();
            settings.ApplyQualityPreset(tag);
            Assert.Equal(tag, settings.QualityPreset);
        }
    }
}
