/*
 * Builds a multi-line yes/no report of which upscaler and frame-generation DLLs sit in the given
 * folder. Each DLL is checked by file name through Has, and the results are formatted into one
 * string with a fixed closing note.
 */
using System.IO;

namespace Saw2Launcher.Services;

/// <summary>Read-only report of which vendor DLLs are next to saw2.exe.</summary>
public static class UpscalerStatus
{
    public static string Describe(string runtimeRoot)
    {
        var fidelity = Has(runtimeRoot, "amd_fidelityfx_upscaler_dx12.dll");
        var loader = Has(runtimeRoot, "amd_fidelityfx_loader_dx12.dll");
        var fg = Has(runtimeRoot, "amd_fidelityfx_framegeneration_dx12.dll");
        var dlss = Has(runtimeRoot, "nvngx_dlss.dll");
        var sl = Has(runtimeRoot, "sl.interposer.dll");
        // DLSS frame generation counts as present if either of these two DLL names exists.
        var dlssFg = Has(runtimeRoot, "nvngx_dlssg.dll") || Has(runtimeRoot, "sl.dlss_g.dll");
        var xess = Has(runtimeRoot, "libxess.dll");

        // The closing two sentences are constant text and do not change with the checks above.
        return
            "Next to saw2.exe:\n"
            + $"  AMD FidelityFX upscaler: {(fidelity ? "yes" : "no")}  loader: {(loader ? "yes" : "no")}\n"
            + $"  AMD FidelityFX frame gen: {(fg ? "yes" : "no")}\n"
            + $"  NVIDIA DLSS (nvngx_dlss): {(dlss ? "yes" : "no")}  Streamline: {(sl ? "yes" : "no")}\n"
            + $"  DLSS Frame Gen: {(dlssFg ? "yes" : "no")}\n"
            + $"  Intel XeSS: {(xess ? "yes" : "no")}\n\n"
            + "Saw II on ReXGlue: present path is bilinear / CAS / FSR (when FidelityFX is in the GPU plugin). "
            + "DLSS / XeSS / FG need host hooks this build does not call yet — shipping the DLLs does not turn them on.";
    }

    internal static bool Has(string root, string name) =>
        File.Exists(Path.Combine(root, name));
}
