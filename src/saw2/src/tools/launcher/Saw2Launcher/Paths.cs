/*
 * Locates the repository or release-bundle root, the game executable and the extract-xiso tool by
 * probing fixed candidate paths relative to the launcher's base directory and a given project
 * root. FindProjectRoot supplies the root that the other three methods take, so it comes first.
 * Each probe returns the first path that exists and falls back differently when none does.
 */
using System;
using System.IO;
using System.Linq;

namespace Saw2Launcher.Services;

public static class Paths
{
    /// <summary>
    /// Launcher lives under <c>&lt;repo&gt;/src/tools/launcher/</c>. The repo root has
    /// <c>src/</c> and usually <c>saw2_manifest.toml</c> (archive builds may omit that file).
    /// </summary>
    public static string FindProjectRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up at most eight levels from the base directory, stopping early at the filesystem
        // root, where Parent becomes null.
        for (var i = 0; i < 8 && dir is not null; i++, dir = dir.Parent)
        {
            var root = dir.FullName;
            if (File.Exists(Path.Combine(root, "saw2_manifest.toml")))
                return root;
            // Archive / minimal checkouts: repo root is the folder containing game/
            if (Directory.Exists(Path.Combine(root, "game"))
                && File.Exists(Path.Combine(root, "game", "Default.xex")))
                return root;
        }

        // Release bundle: saw2.exe sits next to Saw2Launcher.exe at the zip root.
        var baseDir = Path.GetFullPath(AppContext.BaseDirectory);
        if (File.Exists(Path.Combine(baseDir, "saw2.exe")))
            return baseDir;
        // If nothing matched, the root is the base directory's parent, or the base directory
        // itself when it has no parent.
        return Directory.GetParent(baseDir)?.FullName ?? baseDir;
    }

    public static string DefaultGameRoot(string projectRoot) =>
        Path.Combine(projectRoot, "game");

    public static string FindGameExe(string projectRoot)
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "saw2.exe"),
            Path.Combine(projectRoot, "out", "build", "win-amd64-relwithdebinfo", "saw2.exe"),
            Path.Combine(projectRoot, "out", "build", "win-amd64-release", "saw2.exe"),
            Path.Combine(projectRoot, "bin", "saw2.exe"),
        };
        // When no candidate exists this still returns the one beside the launcher, so callers may
        // get a path that does not exist.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    public static string FindExtractXiso(string projectRoot)
    {
        var candidates = new[]
        {
            Path.Combine(projectRoot, "..", "tools", "extract-xiso", "artifacts", "extract-xiso.exe"),
            Path.Combine(projectRoot, "tools", "extract-xiso", "extract-xiso.exe"),
            Path.Combine(AppContext.BaseDirectory, "tools", "extract-xiso.exe"),
            Path.Combine(AppContext.BaseDirectory, "extract-xiso.exe"),
        };
        foreach (var c in candidates)
        {
            // GetFullPath resolves the ".." segments, so the returned path is absolute.
            var full = Path.GetFullPath(c);
            if (File.Exists(full))
                return full;
        }

        // An empty string means no candidate was found.
        return "";
    }
}
