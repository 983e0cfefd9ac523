using System.IO;

namespace Saw2Launcher.Services;

/// <summary>
/// Boot logos are now skipped with <c>-nostartupmovies</c>, and no .bik file is modified.
/// Restore puts back the logo movies that an earlier skip set aside as <c>*.bik.bak</c>.
/// </summary>
public static class BootLogoSkip
{
    public static void Restore(string gameDataRoot)
    {
        var dir = MovieSubtitleFix.FindMoviesDir(gameDataRoot);
        if (dir is null)
            return;

        foreach (var bak in Directory.GetFiles(dir, "*.bik.bak"))
        {
            var bik = bak[..^".bak".Length];
            if (!File.Exists(bik))
                File.Move(bak, bik);
        }
    }
}
