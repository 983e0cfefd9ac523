using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Saw2Launcher.Services;
using Xunit;

namespace Saw2Launcher.Tests;

public class IsoInstallerTests
{
    /// <summary>Records reports in the order they are made (Progress&lt;T&gt; may reorder them).</summary>
    private sealed class Recorder : IProgress<IsoInstallProgress>
    {
        public List<IsoInstallProgress> Reports { get; } = [];
        public void Report(IsoInstallProgress value)
        {
            lock (Reports)
                Reports.Add(value);
        }
    }

    private static Task Install(string iso, string dest, IProgress<IsoInstallProgress>? progress = null) =>
        new IsoInstaller().InstallAsync(iso, dest, TestFolders.Stub("extract-xiso"), progress, CancellationToken.None);

    [Fact]
    public async Task Installs_the_disc_and_moves_the_old_dump_aside()
    {
        using var folders = new TestFolders();
        var iso = Path.Combine(folders.Temp, "saw2.iso");
        XisoImage.Write(iso, new Dictionary<string, object>
        {
            ["Default.xex"] = Encoding.ASCII.GetBytes("XEX2"),
            ["SAW2GAME"] = new Dictionary<string, object>
            {
                ["CookedXenon"] = new Dictionary<string, object>
                {
                    ["Startup_INT.xxx"] = new byte[3000],
                },
            },
            ["Video"] = new Dictionary<string, object> { ["Intro.bik"] = Encoding.ASCII.GetBytes("BIK") },
        });
        var dest = Path.Combine(folders.Temp, "game");
        folders.Write("game/old.txt", "old dump");
        var progress = new Recorder();

        await Install(iso, dest, progress);

        Assert.Equal("XEX2", File.ReadAllText(Path.Combine(dest, "Default.xex")));
        Assert.Equal(3000, new FileInfo(Path.Combine(dest, "SAW2GAME", "CookedXenon", "Startup_INT.xxx")).Length);
        Assert.Equal("BIK", File.ReadAllText(Path.Combine(dest, "Video", "Intro.bik")));
        Assert.False(File.Exists(Path.Combine(dest, "old.txt")));
        var old = Assert.Single(Directory.GetDirectories(folders.Temp, "game.old-*"));
        Assert.Equal("old dump", File.ReadAllText(Path.Combine(old, "old.txt")));
        Assert.False(Directory.Exists(dest + ".extract"));

        var phases = progress.Reports.Select(p => p.Phase).Distinct();
        Assert.Equal(new[] { "prepare", "backup", "extract", "locate", "copy", "done" }, phases);
        Assert.Contains(progress.Reports, p => p.Phase == "extract" && p.Detail.StartsWith("extracting "));
        Assert.Equal(1, progress.Reports.Last(p => p.Phase == "copy").Fraction);
    }

    [Fact]
    public async Task Bad_images_fail_with_the_reason()
    {
        using var folders = new TestFolders();
        var notAnImage = folders.Write("notes.iso", "not an Xbox image");
        var noXex = Path.Combine(folders.Temp, "noxex.iso");
        XisoImage.Write(noXex, new Dictionary<string, object> { ["readme.txt"] = new byte[10] });

        var failed = await Assert.ThrowsAnyAsync<Exception>(() => Install(notAnImage, Path.Combine(folders.Temp, "a")));
        Assert.Contains("exit code 1", failed.Message);
        Assert.Contains("is not an Xbox ISO image", failed.Message);

        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => Install(noXex, Path.Combine(folders.Temp, "b")));
        Assert.Equal($"Default.xex not found in {noXex}", missing.Message);
    }
}
