using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VelbeTia.Models;

namespace VelbeTia.Services;

/// <summary>
/// "Open in Fiji/ImageJ": exports the current frame and opens the stack (lifetime layer
/// as a float image, else the composite image) with a LUT/contrast macro.
/// </summary>
public sealed class FijiService : IFijiService
{
    private readonly IExportService _export;
    private readonly ISettingsService _settings;

    public FijiService(IExportService export, ISettingsService settings)
    {
        _export = export;
        _settings = settings;
    }

    public async Task OpenInFijiAsync(CancellationToken ct = default)
    {
        var exe = ResolveExecutable(_settings.Config.FijiExecutable)
            ?? throw new FileNotFoundException("Fiji/ImageJ was not found. Set its path under Settings → Fiji executable.");

        // Export the current frame — every layer TIFF — to a temp base then hand the
        // primary stack to ImageJ with a pseudocolour macro.
        var stem = $"ps_preview_{Guid.NewGuid():N}";
        var basePath = Path.Combine(Path.GetTempPath(), stem + ".tif");
        var macro = Path.Combine(Path.GetTempPath(), stem + ".ijm");

        await _export.ExportAsync(new ExportRequest
        {
            Scope = ExportScope.CurrentFrame,
            Format = ExportFormat.MultiPageTiff,
            Layers = ExportLayers.All,
            OutputPath = basePath,
        }, ct: ct);

        var lifetime = ExportWriter.LifetimePath(basePath);
        // Must match the composite suffix and naming in ExportWriter.WriteLayerStacks.
        var composite = Path.Combine(Path.GetTempPath(), stem + "_composite.tif");
        // The lifetime file is written only when the frame had lifetime data; otherwise the
        // composite is opened, and it too may be absent if nothing was on screen.
        var toOpen = File.Exists(lifetime) ? lifetime : composite;

        await File.WriteAllTextAsync(macro, FijiMacro.Build(toOpen, "Fire"), ct);

        // Launch the configured executable with the macro and the stack.
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            ArgumentList = { "-macro", macro, toOpen },
        };
        Process.Start(psi);
    }

    /// <summary>
    /// Resolves an ImageJ/Fiji launcher: the configured path if it exists, else the
    /// first per-OS default location that exists.
    /// </summary>
    public static string? ResolveExecutable(string? configured)
    {
        // A configured path that does not exist falls through to the defaults instead of failing.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return configured;
        foreach (var c in Candidates())
            if (File.Exists(c)) return c;
        return null;
    }

    private static IEnumerable<string> Candidates()
    {
        if (OperatingSystem.IsMacOS())
        {
            yield return "/Applications/Fiji.app/Contents/MacOS/ImageJ-macosx";
            yield return "/Applications/Fiji.app/Contents/MacOS/fiji-macos";
            yield return "/Applications/ImageJ.app/Contents/MacOS/ImageJ";
        }
        else if (OperatingSystem.IsWindows())
        {
            yield return @"C:\Fiji.app\ImageJ-win64.exe";
            yield return @"C:\Program Files\Fiji.app\ImageJ-win64.exe";
        }
        else
        {
            yield return "/opt/fiji/Fiji.app/ImageJ-linux64";
            yield return "/usr/local/bin/fiji";
        }
    }
}
