using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Saw2Launcher.Models;

namespace Saw2Launcher.Services;

/// <summary>Language packs on the installed disc, found by Unreal Engine 3's language tokens.</summary>
public static class LanguageCatalog
{
    /// <summary>UE3 token → ReXGlue GameLanguageId (as LauncherLocale.FromGameLanguageId).</summary>
    private static readonly (string Token, uint Id, string Code)[] Packs =
    [
        ("INT", 1, "en"),
        ("DEU", 3, "de"),
        ("FRA", 4, "fr"),
        ("ESN", 5, "es"),
        ("ITA", 6, "it"),
    ];

    public static IReadOnlyList<DetectedLanguage> DetectFromGameRoot(string gameDataRoot)
    {
        if (string.IsNullOrWhiteSpace(gameDataRoot) || !Directory.Exists(gameDataRoot))
            return [];

        var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
        var cooked = Directory.EnumerateFiles(gameDataRoot, "*.xxx", options)
            .Concat(Directory.EnumerateFiles(gameDataRoot, "*.bin", options))
            .Select(Path.GetFileNameWithoutExtension)
            .ToList();

        return Packs
            .Where(p => cooked.Any(n => n!.EndsWith("_" + p.Token, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(p => p.Id)
            .Select(p => new DetectedLanguage { Id = p.Id, Code = p.Code, StartupToken = p.Token })
            .ToList();
    }

    /// <summary>The OS UI language when the disc has it, else English, else the first found, else 1.</summary>
    public static uint PreferForOs(IReadOnlyList<DetectedLanguage> detected)
    {
        var os = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var pick = detected.FirstOrDefault(l => string.Equals(l.Code, os, StringComparison.OrdinalIgnoreCase))
                   ?? detected.FirstOrDefault(l => l.Id == 1)
                   ?? detected.FirstOrDefault();
        return pick?.Id ?? 1;
    }
}
