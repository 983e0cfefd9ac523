using System;
using System.Diagnostics;
using System.IO;
using Saw2Launcher.Models;

namespace Saw2Launcher.Services;

/// <summary>Starts saw2.exe with the launcher settings as command-line flags.</summary>
public static class GameProcess
{
    public static Process Start(LauncherSettings settings)
    {
        var exe = settings.GameExePath;
        if (!File.Exists(exe))
            throw new FileNotFoundException($"Game executable not found: {exe}", exe);

        MovieSubtitleFix.EnsureLanguageSubtitleLinks(settings.GameDataRoot);

        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(exe))!,
        };
        foreach (var arg in settings.ToProcessArguments())
            psi.ArgumentList.Add(arg);
        return Process.Start(psi) ?? throw new InvalidOperationException($"Could not start {exe}");
    }
}
