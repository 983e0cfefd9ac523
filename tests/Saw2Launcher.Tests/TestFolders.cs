using System;
using System.IO;

namespace Saw2Launcher.Tests;

/// <summary>The repository root (found from the test assembly) and a temporary folder per test.</summary>
public sealed class TestFolders : IDisposable
{
    public string Temp { get; } = Directory.CreateTempSubdirectory("saw2-tests-").FullName;

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("Repository root with stubs/ not found");
        }
    }

    public static string Stub(string name) => Path.Combine(RepoRoot, "stubs", name);

    /// <summary>Writes a file under the temporary folder, creating its folders.</summary>
    public string Write(string relativePath, string content = "")
    {
        var path = Path.Combine(Temp, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => Directory.Delete(Temp, recursive: true);
}
