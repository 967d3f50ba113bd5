/*
 * Writes frame layers to multi-page TIFFs, one file per selected layer kind. Each file takes its
 * name from the output path's directory and stem plus a layer suffix. A stack is created only if
 * at least one frame carries that layer, and within a stack each frame that has the layer adds one
 * page. The result lists the files actually created, in the fixed order intensity, lifetime-ns,
 * composite.
 */
using System;
using System.Collections.Generic;
using Dravario.Tiff;
using VelbeTia.Models;

namespace VelbeTia.Services;

/// <summary>
/// TIFF export writers: one multi-page stack per layer (composite RGBA, intensity,
/// lifetime-ns floats).
/// </summary>
public static class ExportWriter
{
    public const string Software = "VelbeTia";

    /// <summary>
    /// Writes one multi-page TIFF per exported layer: <c>_intensity</c> (UInt32),
    /// <c>_lifetime-ns</c> (Float32 ns), <c>_composite</c> (RGBA8).
    /// Returns the paths written.
    /// </summary>
    public static IReadOnlyList<string> WriteLayerStacks(string outputPath,
        IReadOnlyList<FrameLayers> frames, ExportLayers layers)
    {
        var dir = Path.GetDirectoryName(outputPath) ?? ".";
        var name = Path.GetFileNameWithoutExtension(outputPath);
        var written = new List<string>();
        foreach (var (kind, suffix) in LayerFiles)
        {
            // A layer that was not requested is skipped; a requested layer may still yield no file
            // if no frame has it.
            if (!layers.HasFlag(kind)) continue;
            var path = Path.Combine(dir, $"{name}_{suffix}.tif");
            WriteStack(path, frames, kind, written);
        }
        return written;
    }

    /// <summary>
    /// The order of this table sets both the write order and the order of the returned paths.
    /// </summary>
    private static readonly (ExportLayers Layer, string Suffix)[] LayerFiles =
    {
        (ExportLayers.Intensity, "intensity"),
        (ExportLayers.LifetimeNs, "lifetime-ns"),
        (ExportLayers.Composite, "composite"),
    };

    /// <summary>
    /// Rebuilds the lifetime stack path with the same stem and suffix rule as WriteLayerStacks, so
    /// callers can find that file after an export.
    /// </summary>
    public static string LifetimePath(string outputPath)
        => Path.Combine(
            Path.GetDirectoryName(outputPath) ?? ".",
            Path.GetFileNameWithoutExtension(outputPath) + "_lifetime-ns.tif");

    private static void WriteStack(string path, IReadOnlyList<FrameLayers> frames,
        ExportLayers layer, List<string> written)
    {
        bool any = false;
        foreach (var f in frames)
            if (HasLayer(f, layer)) { any = true; break; }
        // Avoids creating an empty TIFF when no frame carries this layer.
        if (!any) return;

        using (var tw = new TiffWriter(path, Software))
        {
            // Frames missing the layer add no page, so a stack can have fewer pages than there are
            // frames.
            foreach (var f in frames)
                AddLayerPage(tw, f, layer);
        }
        // The path is recorded only after the writer has been disposed without throwing.
        written.Add(path);
    }

    private static bool HasLayer(FrameLayers f, ExportLayers l) => l switch
    {
        ExportLayers.Intensity => f.Intensity is not null,
        ExportLayers.LifetimeNs => f.LifetimeNs is not null,
        ExportLayers.Composite => f.CompositeRgba is not null && f.CompositeRgba.Length == f.Width * f.Height * 4,
        _ => false,
    };

    private static void AddLayerPage(TiffWriter tw, FrameLayers f, ExportLayers l)
    {
        switch (l)
        {
            case ExportLayers.Intensity:
                if (f.Intensity is { } iv)
                    tw.AddPageUInt32(f.Width, f.Height, iv, f.Name + " intensity");
                break;
            case ExportLayers.LifetimeNs:
                if (f.LifetimeNs is { } lv)
                    tw.AddPageFloat32(f.Width, f.Height, lv, f.Name + " lifetime-ns");
                break;
            case ExportLayers.Composite:
                if (HasLayer(f, l))
                    tw.AddPageRgba8(f.Width, f.Height, f.CompositeRgba!, f.Name + " composite");
                break;
        }
    }
}
