using System.IO;
using Saw2Launcher.Models;
using Saw2Launcher.Services;
using Xunit;

namespace Saw2Launcher.Tests;

public class GameProcessTests
{
    [Fact]
    public void Play_starts_the_game_with_the_settings_as_arguments()
    {
        using var folders = new TestFolders();
        var exe = Path.Combine(folders.Temp, "bin", "saw2.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        File.Copy(TestFolders.Stub("saw2.exe"), exe);
        var root = Path.Combine(folders.Temp, "game");
        folders.Write("game/SAW2GAME/Movies/Movie_Logo.txt", "cue");
        var settings = new LauncherSettings { GameExePath = exe, GameDataRoot = root, UserLanguage = 6 };

        using (var process = GameProcess.Start(settings))
            process.WaitForExit();

        var expected = settings.ToProcessArguments();
        Assert.Contains($"--game_data_root={root}", expected);
        Assert.Equal(expected, File.ReadAllLines(Path.Combine(folders.Temp, "bin", "saw2.args")));
        foreach (var token in new[] { "ITA", "DEU", "FRA", "ESN", "INT", "JPN" })
            Assert.Equal("cue", File.ReadAllText(Path.Combine(root, "SAW2GAME", "Movies", $"Movie_Logo_{token}.txt")));
    }

    [Fact]
    public void Play_without_the_game_executable_fails()
    {
        using var folders = new TestFolders();
        var missing = Path.Combine(folders.Temp, "saw2.exe");

        var error = Assert.Throws<FileNotFoundException>(() =>
            GameProcess.Start(new LauncherSettings { GameExePath = missing }));
        Assert.Contains(missing, error.Message);
    }
}
