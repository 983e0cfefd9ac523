/*
 * Holds the launcher's settings, stores them as indented camelCase JSON under the user's
 * Documents/saw2 folder, and turns them into the argument list for the game process. Load falls
 * back to defaults when the file is missing or unreadable, then reconciles the legacy Resolution
 * field with the separate internal (render) and output (window) resolutions. ApplyQualityPreset
 * rewrites a group of graphics fields and then re-derives Resolution and the window size.
 * ToProcessArguments is not read-only: it normalizes GpuBackend, reruns the resolution migration
 * and overwrites WindowWidth/WindowHeight, so a later Save persists those changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Saw2Launcher.Services;

namespace Saw2Launcher.Models;

public sealed class LauncherSettings
{
    public string InstallRoot { get; set; } = "";
    public string GameDataRoot { get; set; } = "";
    public string GameExePath { get; set; } = "";
    public uint UserLanguage { get; set; } = 1;
    public string UiLocale { get; set; } = "en";
    /// <summary>
    /// Legacy single resolution field: MigrateResolutionFields uses it as the fallback for blank
    /// resolution fields, and ApplyInternalResolution copies InternalResolution back into it.
    /// </summary>
    public string Resolution { get; set; } = "1080p";
    /// <summary>Guest render resolution (ReXGlue <c>--resolution</c>) — classic Xbox output.</summary>
    public string InternalResolution { get; set; } = "1080p";
    /// <summary>Physical window / present resolution (1080p / 1440p / 4K presets).</summary>
    public string OutputResolution { get; set; } = "1080p";
    /// <summary>
    /// WindowWidth and WindowHeight are derived from OutputResolution by ApplyOutputResolution, so
    /// values edited here are overwritten on Load and on every ToProcessArguments call.
    /// </summary>
    public int WindowWidth { get; set; } = 1920;
    public int WindowHeight { get; set; } = 1080;
    public bool Fullscreen { get; set; } = true;
    public int Monitor { get; set; } = 0;
    public double RefreshRate { get; set; } = 60;
    public string FpsPreset { get; set; } = "60";
    public bool VSync { get; set; } = true;
    public bool AllowTearing { get; set; } = false;
    public bool ClockNoScaling { get; set; } = false;
    public bool PresentLetterbox { get; set; } = true;
    public bool PresentDither { get; set; } = false;
    public bool PresentHdr { get; set; } = false;
    /// <summary>
    /// Clamped to 80..1000 when the HDR flags are built, so a stored 50 is sent as 80.
    /// </summary>
    public double PresentHdrPaperWhiteNits { get; set; } = 200;
    public string GpuPlugin { get; set; } = "xenos";
    /// <summary>Present path when the GPU plugin is Xenos: d3d12 (default) or vulkan.</summary>
    public string GpuBackend { get; set; } = "d3d12";
    public string VulkanRtPath { get; set; } = "fsi";
    /// <summary>Optional launcher preset: console, performance, balanced, high.</summary>
    public string QualityPreset { get; set; } = "balanced";
    /// <summary>
    /// Clamped to -1..5 when the argument is built, so a stored 7 is sent as 5.
    /// </summary>
    public int AnisotropicOverride { get; set; } = 3;
    /// <summary>Present scaler: bilinear, nearest, cas, or fsr (FidelityFX upscaler / CAS).</summary>
    public string PresentEffect { get; set; } = "bilinear";
    public string FsrQualityMode { get; set; } = "auto";
    public double FsrSharpnessReduction { get; set; } = 0.2;
    public int FsrMaxUpsamplingPasses { get; set; } = 4;
    /// <summary>CAS extra sharpness, only applied when PresentEffect is "cas".</summary>
    public double CasAdditionalSharpness { get; set; } = 0.0;
    public bool AudioMute { get; set; } = false;
    public int AudioMaxQFrames { get; set; } = 8;
    public string InputBackend { get; set; } = "sdl";
    public bool MnkMode { get; set; } = false;
    public bool MnkMouse { get; set; } = true;
    public double MnkSensitivity { get; set; } = 3.0;
    /// <summary>
    /// Keys are flag names emitted as --key=value in MnK mode and are overlaid onto the catalog's
    /// default bindings.
    /// </summary>
    public Dictionary<string, string> Keybinds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool GuideButton { get; set; } = false;
    public bool HudMod { get; set; } = false;
    public bool HudDemo { get; set; } = false;
    public bool Achievements { get; set; } = true;
    public bool SkipBootLogos { get; set; } = false;
    public string LogLevel { get; set; } = "info";
    public bool WriteLogFile { get; set; } = true;
    public bool VerboseLog { get; set; } = false;
    public int UserCountry { get; set; } = 103;
    public string ExtraArgs { get; set; } = "";

    /// <summary>
    /// Creates the Documents/saw2 folder as a side effect, so even a Load that finds no file leaves
    /// the folder in place.
    /// </summary>
    public static string DefaultPath()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "saw2");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "launcher_settings.json");
    }

    /// <summary>
    /// Any exception while reading or deserializing, such as malformed JSON, is swallowed and
    /// yields a default instance. Only deserialized settings are migrated, because the defaults are
    /// already consistent.
    /// </summary>
    public static LauncherSettings Load(string? path = null)
    {
        path ??= DefaultPath();
        if (!File.Exists(path))
            return new LauncherSettings();
        try
        {
            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<LauncherSettings>(json, JsonOpts())
                   ?? new LauncherSettings();
            settings.MigrateResolutionFields();
            return settings;
        }
        catch
        {
            return new LauncherSettings();
        }
    }

    /// <summary>
    /// Fills a blank InternalResolution from Resolution. It fills a blank OutputResolution from the
    /// current window size, falling back to Resolution, then resyncs the window size. Example:
    /// Resolution "720p", blank internal and output, window 2560x1440 gives internal "720p", output
    /// "1440p" and a 2560x1440 window. Running it again changes nothing.
    /// </summary>
    public void MigrateResolutionFields()
    {
        var legacy = string.IsNullOrWhiteSpace(Resolution) ? "1080p" : Resolution.Trim();
        if (string.IsNullOrWhiteSpace(InternalResolution))
            InternalResolution = legacy;
        if (string.IsNullOrWhiteSpace(OutputResolution))
            OutputResolution = MatchPreset(WindowWidth, WindowHeight) ?? legacy;
        ApplyOutputResolution();
    }

    /// <summary>
    /// Maps a window size to a short preset name, so 1280x720 returns "720p". Sizes outside the
    /// list, such as 1600x900, return null and the caller uses the legacy value instead.
    /// </summary>
    private static string? MatchPreset(int w, int h)
    {
        string[] keys = { "720p", "1080p", "1440p", "4k", "1280x720", "1920x1080", "2560x1440", "3840x2160" };
        foreach (var key in keys)
        {
            var (pw, ph) = ParseResolutionPreset(key);
            if (pw == w && ph == h)
                return key is "1280x720" ? "720p"
                    : key is "1920x1080" ? "1080p"
                    : key is "2560x1440" ? "1440p"
                    : key is "3840x2160" ? "4k"
                    : key;
        }

        return null;
    }

    /// <summary>
    /// Writes the whole object and replaces any existing file. It creates the target's parent
    /// directory first so a custom path works on first save.
    /// </summary>
    public void Save(string? path = null)
    {
        path ??= DefaultPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOpts()));
    }

    /// <summary>
    /// Normalizes by trimming, lowercasing and removing spaces, underscores and hyphens, so "1920 X
    /// 1080" becomes "1920x1080". Named presets are checked first, then a WxH form such as
    /// "1366x768". Null, blank or unparseable input gives 1920x1080, and so does "2560-1440",
    /// because removing the hyphen leaves "25601440".
    /// </summary>
    public static (int w, int h) ParseResolutionPreset(string resolution)
    {
        var key = (resolution ?? "").Trim().ToLowerInvariant()
                    .Replace(" ", "").Replace("_", "").Replace("-", "");
        return key switch
        {
            "480p" => (640, 480),
            "540p" => (960, 540),
            "720p" or "1280x720" => (1280, 720),
            "900p" => (1600, 900),
            "1080p" or "1920x1080" => (1920, 1080),
            "1440p" or "2560x1440" => (2560, 1440),
            "1800p" => (3200, 1800),
            "2160p" or "3840x2160" or "4k" => (3840, 2160),
            _ when TryParseWxH(key, out var w, out var h) => (w, h),
            _ => (1920, 1080)
        };
    }

    /// <summary>
    /// Splits at the first 'x' and needs digits on both sides, both positive. "x720" and "1280x"
    /// fail on the position check, and "0x720" fails on the positivity check.
    /// </summary>
    private static bool TryParseWxH(string key, out int w, out int h)
    {
        w = h = 0;
        var x = key.IndexOf('x');
        if (x <= 0 || x >= key.Length - 1)
            return false;
        return int.TryParse(key[..x], out w) && int.TryParse(key[(x + 1)..], out h)
                                             && w > 0 && h > 0;
    }

    /// <summary>Render / guest resolution passed to --resolution and --video_mode_*.</summary>
    public void ApplyInternalResolution()
    {
        // Keeps the legacy field in step so that --resolution reflects the render resolution.
        Resolution = InternalResolution;
    }

    /// <summary>Window / present size (separate from internal render).</summary>
    public void ApplyOutputResolution()
    {
        // Unrecognized output strings fall back to 1920x1080 through ParseResolutionPreset.
        var (w, h) = ParseResolutionPreset(OutputResolution);
        WindowWidth = w;
        WindowHeight = h;
    }

    /// <summary>
    /// Null or unknown presets become "balanced". Only "performance" changes OutputResolution. The
    /// other presets keep the user's output size and change only the render resolution, scaler and
    /// filtering. "high" leaves the FSR fields untouched, and "performance" keeps the current CAS
    /// sharpness. Both Apply calls run last so Resolution and the window size match the new values.
    /// </summary>
    public void ApplyQualityPreset(string preset)
    {
        var p = (preset ?? "balanced").Trim().ToLowerInvariant();
        if (p is not ("console" or "performance" or "balanced" or "high"))
            p = "balanced";
        QualityPreset = p;
        switch (p)
        {
            case "console":
                InternalResolution = "720p";
                PresentEffect = "bilinear";
                AnisotropicOverride = 2;
                CasAdditionalSharpness = 0;
                break;
            case "performance":
                InternalResolution = "720p";
                OutputResolution = "1080p";
                PresentEffect = "fsr";
                FsrQualityMode = "performance";
                FsrSharpnessReduction = 0.2;
                AnisotropicOverride = 1;
                break;
            case "high":
                InternalResolution = "1440p";
                PresentEffect = "cas";
                CasAdditionalSharpness = 0.25;
                AnisotropicOverride = 5;
                break;
            default:
                InternalResolution = "1080p";
                PresentEffect = "bilinear";
                AnisotropicOverride = 3;
                CasAdditionalSharpness = 0;
                break;
        }
        ApplyInternalResolution();
        ApplyOutputResolution();
    }

    /// <summary>
    /// Builds the argument list fresh on each call and appends ExtraArgs last, after all generated
    /// flags.
    /// </summary>
    public List<string> ToProcessArguments()
    {
        var args = new List<string>();

        if (!string.IsNullOrWhiteSpace(GameDataRoot))
            args.Add($"--game_data_root={GameDataRoot}");

        args.Add($"--gpu_plugin={GpuPlugin}");
        // Every backend value, including "vulkan", collapses to "d3d12". The normalized value is
        // written back to the property.
        var backend = string.IsNullOrWhiteSpace(GpuBackend) ? "d3d12" : GpuBackend.Trim().ToLowerInvariant();
        if (backend != "d3d12")
            backend = "d3d12";
        GpuBackend = backend;
        args.Add($"--gpu_backend={backend}");

        args.Add($"--user_language={UserLanguage}");
        args.Add($"--user_country={UserCountry}");

        // Rerun here so hand-edited or blank resolution fields are repaired before the video and
        // window sizes are computed.
        MigrateResolutionFields();
        var (internalW, internalH) = ParseResolutionPreset(InternalResolution);
        var (outputW, outputH) = ParseResolutionPreset(OutputResolution);
        WindowWidth = outputW;
        WindowHeight = outputH;

        // ReXGlue video_mode_* = classic guest (render) resolution.
        // window_* = physical output.
        args.Add($"--video_mode_width={internalW}");
        args.Add($"--video_mode_height={internalH}");
        args.Add($"--window_width={outputW}");
        args.Add($"--window_height={outputH}");
        args.Add($"--resolution={InternalResolution}");
        // Booleans are always sent as either --name or --no-name, so the game receives an explicit
        // value for each.
        args.Add(Fullscreen ? "--fullscreen" : "--no-fullscreen");
        args.Add($"--monitor={Monitor}");
        // Invariant culture keeps the decimal point, so 59.94 is never sent as "59,94" under a
        // comma-decimal locale.
        args.Add($"--video_mode_refresh_rate={RefreshRate.ToString(CultureInfo.InvariantCulture)}");

        // Vulkan present uses FIFO (vsync); D3D12 allow-tearing is invalid there.
        bool isVulkan = string.Equals(backend, "vulkan", StringComparison.OrdinalIgnoreCase);
        // With a non-vulkan backend, --vsync simply follows the VSync setting.
        args.Add(isVulkan || VSync ? "--vsync" : "--no-vsync");
        args.Add(AllowTearing && !isVulkan
            ? "--d3d12_allow_variable_refresh_rate_and_tearing"
            : "--no-d3d12_allow_variable_refresh_rate_and_tearing");
        args.Add(ClockNoScaling ? "--clock_no_scaling" : "--no-clock_no_scaling");
        args.Add(PresentLetterbox ? "--present_letterbox" : "--no-present_letterbox");
        args.Add(PresentDither && !isVulkan ? "--present_dither" : "--no-present_dither");
        // HDR surface/swapchain is D3D12-only in ReXGlue; Vulkan exits if present_hdr=true.
        var hdrOn = PresentHdr && !isVulkan;
        args.Add(hdrOn ? "--present_hdr" : "--no-present_hdr");
        if (hdrOn)
        {
            // Example: 1200 nits is sent as 1000, and 50 is sent as 80.
            var nits = PresentHdrPaperWhiteNits;
            if (nits < 80) nits = 80;
            if (nits > 1000) nits = 1000;
            args.Add($"--present_hdr_paper_white_nits={nits.ToString(CultureInfo.InvariantCulture)}");
        }
        // fsr / cas / bilinear / nearest — FSR needs FidelityFX DLL next to saw2.exe.
        args.Add($"--present_effect={PresentEffect}");
        args.Add("--use_fuzzy_alpha_epsilon");
        if (isVulkan)
        {
            args.Add("--render_target_path_vulkan=fsi");
            // Vulkan build filters async_shader_compilation off anyway; match ReXGlue defaults
            // so the swapchain path stays on the Xbox-accurate FSI RT + present pipeline.
            args.Add("--no-async_shader_compilation");
            args.Add("--vulkan_pipeline_creation_threads=0"); // auto
            // ReXGlue Vulkan defaults to FIFO/Immediate/... ; D3D12-style allow-tearing is ignored.
            // Prefer classic saw2 behavior on this RT path: FIFO (vsync-compatible).
            args.Add("--no-vulkan_allow_present_mode_immediate");
            args.Add("--no-vulkan_allow_present_mode_mailbox");
            args.Add("--no-vulkan_allow_present_mode_fifo_relaxed");
            // present_hdr is D3D12-only (surface/swapchain); Vulkan uses sRGB fallback.
            args.Add("--no-present_hdr");
            VulkanRtPath = "fsi";
        }
        else
        {
            args.Add("--render_target_path_d3d12=rov");
            args.Add("--async_shader_compilation");
        }
        // Retail TRC never draws some vertex fetch slots; strict validation turns those
        // into "0 vertices" and culls. ReXGlue/Xenia allow invalid fetch (default true).
        args.Add("--gpu_allow_invalid_fetch_constants");
        // Keep ReXGlue's native render scale.
        args.Add("--resolution_scale=1");
        // Cap D3D12 render-to-texture shadow/environment pools (otherwise ~1.9 GB).
        args.Add("--texture_cache_memory_limit_render_to_texture=256");
        args.Add("--texture_cache_memory_limit_soft=768");
        args.Add("--texture_cache_memory_limit_hard=1536");
        args.Add("--texture_cache_memory_limit_soft_lifetime=60");
        // Parallel PSO creation reduces hitch-on-first-use without going fully async
        // (async risks missing-shader corruption on Saw 2 RTs).
        // -1 = auto (roughly half the physical cores); faster cold boot than 0=single thread.
        args.Add("--d3d12_pipeline_creation_threads=-1");
        // ReXGlue anisotropic_override: -1=keep D3D12 sampler defaults (clamp
        // 8x), 0=disable AF, 1..5=Xenia-style AF levels. In-game 8x/16x is not
        // exposed; 5 keeps the present path consistent with D3D12's floor.
        var anisotropic = AnisotropicOverride;
        if (anisotropic < -1)
            anisotropic = -1;
        if (anisotropic > 5)
            anisotropic = 5;
        args.Add($"--anisotropic_override={anisotropic}");
        var presentEffectKey = PresentEffect.Trim().ToLowerInvariant();
        if (presentEffectKey is "fsr" or "fsr2" or "fsr3")
        {
            args.Add($"--present_fsr_quality_mode={FsrQualityMode}");
            args.Add($"--present_fsr_sharpness_reduction={FsrSharpnessReduction.ToString(CultureInfo.InvariantCulture)}");
            args.Add($"--present_fsr_max_upsampling_passes={FsrMaxUpsamplingPasses}");
        }
        // CAS sharpness is sent for the CAS and FSR scalers only. Bilinear and nearest omit it.
        if (presentEffectKey is "cas" or "fsr" or "fsr2" or "fsr3")
        {
            args.Add($"--present_cas_additional_sharpness={CasAdditionalSharpness.ToString(CultureInfo.InvariantCulture)}");
        }
        args.Add(AudioMute ? "--audio_mute" : "--no-audio_mute");
        args.Add($"--audio_maxqframes={AudioMaxQFrames}");
        args.Add($"--input_backend={InputBackend}");
        args.Add(MnkMode ? "--mnk_mode" : "--no-mnk_mode");
        args.Add(MnkMouse ? "--mnk_mouse" : "--no-mnk_mouse");
        args.Add($"--mnk_sensitivity={MnkSensitivity.ToString(CultureInfo.InvariantCulture)}");
        args.Add(GuideButton ? "--guide_button" : "--no-guide_button");

        if (MnkMode)
        {
            // Starts from the catalog's default map and overlays each non-blank user binding,
            // trimmed. A blank user value keeps the default.
            var bindMap = KeybindCatalog.DefaultMap();
            foreach (var kv in Keybinds)
            {
                if (!string.IsNullOrWhiteSpace(kv.Value))
                    bindMap[kv.Key] = kv.Value.Trim();
            }

            if (MnkMouse)
            {
                // When the mouse drives the camera, every keybind_rstick_ entry is dropped. The
                // ToList snapshot is needed because removing keys while enumerating the live key
                // collection would throw.
                foreach (var k in bindMap.Keys
                             .Where(k => k.StartsWith("keybind_rstick_", StringComparison.OrdinalIgnoreCase))
                             .ToList())
                    bindMap.Remove(k);
            }

            // Each remaining binding becomes its own flag: the entry ("keybind_x", "Space") is
            // sent as --keybind_x=Space.
            foreach (var kv in bindMap)
                args.Add($"--{kv.Key}={kv.Value}");
        }

        args.Add($"--log_level={LogLevel}");
        if (VerboseLog)
            args.Add("--verbose");
        if (WriteLogFile)
        {
            // The log path is always Documents/saw2/saw2.log. It is built directly rather than
            // through DefaultPath, so no folder is created at this point.
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "saw2",
                "saw2.log");
            args.Add($"--log_file={logPath}");
        }

        // The --cl prefix passes -nostartupmovies through as a game command-line token.
        if (SkipBootLogos)
            args.Add("--cl=-nostartupmovies");

        // HUD / demo gameplay flags are loaded at boot from [Host] only.
        args.Add("--no-saw2_hud_mod");
        args.Add("--no-saw2_hud_demo");
        args.Add(Achievements ? "--saw2_achievements" : "--no-saw2_achievements");

        // Appended after the generated flags, split on whitespace with double-quote grouping.
        if (!string.IsNullOrWhiteSpace(ExtraArgs))
            args.AddRange(SplitArgs(ExtraArgs));

        return args;
    }

    /// <summary>
    /// Quotes toggle grouping and are themselves dropped, and whitespace outside quotes ends a
    /// token. Example: --a "b c" d gives ["--a", "b c", "d"], and ab"c d" gives "abc d". An empty
    /// "" adds nothing. An unclosed quote keeps the rest of the string in one token.
    /// </summary>
    private static IEnumerable<string> SplitArgs(string raw)
    {
        var result = new List<string>();
        var current = "";
        var inQuote = false;
        foreach (var ch in raw)
        {
            if (ch == '"')
            {
                inQuote = !inQuote;
                continue;
            }

            if (char.IsWhiteSpace(ch) && !inQuote)
            {
                if (current.Length > 0)
                {
                    result.Add(current);
                    current = "";
                }

                continue;
            }

            current += ch;
        }

        if (current.Length > 0)
            result.Add(current);
        return result;
    }

    /// <summary>
    /// A new options object is built on each call. With camelCase naming, GameExePath is stored as
    /// "gameExePath", and null values are left out when writing.
    /// </summary>
    private static JsonSerializerOptions JsonOpts() => new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

/// <summary>
/// A language entry with a numeric id, code, display name and startup token. ToString shows
/// DisplayName and falls back to Code when DisplayName is blank.
/// </summary>
public sealed class DetectedLanguage
{
    public uint Id { get; init; }
    public string Code { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string StartupToken { get; init; } = "";

    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(DisplayName) ? Code : DisplayName;
    }
}
