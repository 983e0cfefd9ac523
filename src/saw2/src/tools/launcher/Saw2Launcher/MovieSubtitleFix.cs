using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Saw2Launcher.Services;

/// <summary>
/// ROM builds like USA Classics ship subtitle cues as <c>Movie_Logo.txt</c> without a
/// language suffix. Retail PAL/LATAM/ASIA discs use <c>*_ITA.txt</c>, <c>*_ESN.txt</c>,
/// etc. saw2_logo looks for <c>{movie}_{LANG_TOKEN}.txt</c> based on the selected UI
/// language, so those missing suffixes show no subtitles (red boxes / no text).
/// </summary>
public static class MovieSubtitleFix
{
    private static readonly string[] LangTokens =
        ["ITA", "DEU", "FRA", "ESN", "INT", "JPN"];

    public static void EnsureLanguageSubtitleLinks(string gameDataRoot)
    {
        var dir = FindMoviesDir(gameDataRoot);
        if (dir is null)
            return;

        string[] files;
        try { files = Directory.GetFiles(dir, "*.txt"); }
        catch { return; }

        foreach (var src in files)
        {
            var baseName = Path.GetFileNameWithoutExtension(src);
            if (LangTokens.Any(t =>
                    baseName.EndsWith("_" + t, StringComparison.OrdinalIgnoreCase)))
                continue;

            foreach (var lang in LangTokens)
            {
                var dst = Path.Combine(dir, baseName + "_" + lang + ".txt");
                if (File.Exists(dst)) continue;
                try { CreateHardLink(dst, src); }
                catch
                {
                    try { File.Copy(src, dst); }
                    catch { /* best effort */ }
                }
            }
        }
    }

    /// <summary>The game's Movies folder (<c>SAW2GAME/Movies</c>, else <c>Saw2Game/Movies</c>), or null.</summary>
    internal static string? FindMoviesDir(string gameDataRoot)
    {
        var dir = Path.Combine(gameDataRoot, "SAW2GAME", "Movies");
        if (!Directory.Exists(dir))
            dir = Path.Combine(gameDataRoot, "Saw2Game", "Movies");
        return Directory.Exists(dir) ? dir : null;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLink(
        string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

    private static void CreateHardLink(string dest, string src)
    {
        if (!CreateHardLink(dest, src, IntPtr.Zero))
            throw new IOException("CreateHardLink failed for " + dest);
    }
}
