/*
 * Exports the images the preview session is already showing, so the output files match the canvas.
 * ExportAsync captures first: either the current frame only, or the session stepped through
 * uniform time tiles from the frame manager. It then writes TIFF stacks or PNGs on a worker
 * thread. Progress covers 0 to 0.9 during capture, then 0.9 and 1.0 around the write. Stepping the
 * session changes its Offset and Duration, so both are saved and restored even if the capture
 * fails or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using VelbeTia.Models;

namespace VelbeTia.Services;

/// <summary>
/// Engine-less export. This captures what is ALREADY on screen — the intensity/lifetime
/// maps and the composite bitmap the interactive pipeline produced for each frame — and
/// writes it out. Every exported panel therefore matches the canvas exactly.
///
/// Frame range: Current frame uses the frame being viewed; Full file / Range step the
/// session through the derived tiles (FrameManager) at the current frame duration.
/// </summary>
public sealed class ExportService : IExportService
{
    private readonly IPreviewSession _session;
    private readonly IFrameManager _frames;

    public ExportService(IPreviewSession session, IFrameManager frames)
    {
        _session = session;
        _frames = frames;
    }

    public async Task ExportAsync(ExportRequest req, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(req.OutputPath)) throw new ArgumentException("No output path.");
        var frames = await CaptureFramesAsync(req, progress, ct);
        // An empty capture can also come from a Range whose clamped start is past its end, since
        // the loop then never runs.
        if (frames.Count == 0) throw new InvalidOperationException("Nothing to export — open a file first.");

        progress?.Report(0.9);
        await Task.Run(() => WriteOutput(req, frames), ct);
        progress?.Report(1.0);
    }

    // ------------------------------------------------------------------ capture

    private async Task<IReadOnlyList<FrameLayers>> CaptureFramesAsync(ExportRequest req,
        IProgress<double>? progress, CancellationToken ct)
    {
        if (req.Scope == ExportScope.CurrentFrame)
        {
            var one = CaptureCurrent("Frame 1");
            return one is null ? Array.Empty<FrameLayers>() : new[] { one };
        }

        double fileMs = _session.FileDuration.TotalMilliseconds;
        // The tile length is the frame duration currently shown, floored at 1 ms.
        double targetMs = Math.Max(1, _session.Duration.TotalMilliseconds);
        var tiles = _frames.BuildUniform(fileMs, targetMs, 0);
        // Range bounds are 1-based and inclusive, clamped to the tiles that exist; RangeStart 0
        // with RangeEnd 99 over 10 tiles exports tiles 1 through 10.
        int from = req.Scope == ExportScope.Range ? Math.Max(1, req.RangeStart) : 1;
        int to = req.Scope == ExportScope.Range ? Math.Min(tiles.Count, req.RangeEnd) : tiles.Count;

        var savedOffset = _session.Offset;
        var savedDuration = _session.Duration;
        var captured = new List<FrameLayers>();
        try
        {
            for (int i = from; i <= to; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = tiles[i - 1];
                // Each tile is rendered through the same interactive pipeline, then read back by
                // CaptureCurrent.
                await _session.RenderFrameAsync(TimeSpan.FromMilliseconds(f.StartMs),
                    TimeSpan.FromMilliseconds(f.DurationMs), ct);
                var layers = CaptureCurrent($"Frame {i}");
                if (layers is not null) captured.Add(layers);
                // Capture progress is scaled to 0.9; for from = 3 and to = 6, the first tile
                // reports 0.9 × 1/4 = 0.225.
                progress?.Report(0.9 * (i - from + 1) / Math.Max(1, (to - from + 1)));
            }
        }
        finally
        {
            // These runs even after cancellation or a render error, so the user's view returns to
            // the frame it showed before the export.
            _session.Offset = savedOffset;     // restore the viewed frame
            _session.Duration = savedDuration;
        }
        return captured;
    }

    /// <summary>Copies the session's current layers (the exact images on screen) into a
    /// bindings-free FrameLayers record.</summary>
    private FrameLayers? CaptureCurrent(string name)
    {
        var data = _session.IntensityData as int[,];
        var life = _session.LifetimeNsData as float[,];
        var bmp = _session.DisplayBitmap;
        // Size comes from the intensity array if there is one, else from the bitmap; with neither,
        // the frame is skipped.
        int w = data?.GetLength(1) ?? bmp?.PixelSize.Width ?? 0;
        int h = data?.GetLength(0) ?? bmp?.PixelSize.Height ?? 0;
        if (w <= 0 || h <= 0) return null;

        uint[]? intensity = null;
        // A layer is kept only if its dimensions match the chosen size; a 256×256 lifetime array
        // next to 512×256 counts is dropped.
        if (data is not null && data.GetLength(0) == h && data.GetLength(1) == w)
        {
            intensity = new uint[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    intensity[y * w + x] = (uint)Math.Max(0, data[y, x]);
        }

        float[]? lifet = null;
        if (life is not null && life.GetLength(0) == h && life.GetLength(1) == w)
        {
            lifet = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    lifet[y * w + x] = life[y, x];
        }

        byte[]? composite = bmp is null ? null : CaptureRgba(bmp);
        return new FrameLayers
        {
            Width = w, Height = h, Name = name,
            Intensity = intensity, LifetimeNs = lifet, CompositeRgba = composite,
        };
    }

    /// <summary>Captures a rendered BGRA bitmap as straight RGBA8 in a plain managed
    /// array.</summary>
    private static unsafe byte[]? CaptureRgba(WriteableBitmap bmp)
    {
        using var fb = bmp.Lock();
        int w = fb.Size.Width, h = fb.Size.Height, rowBytes = fb.RowBytes;
        if (w <= 0 || h <= 0) return null;
        // The output is tightly packed at w*4 bytes per row, while the source row start uses
        // RowBytes, which may include padding.
        var rgba = new byte[w * h * 4];
        byte* src = (byte*)fb.Address;
        for (int y = 0; y < h; y++)
        {
            byte* row = src + (long)y * rowBytes;
            for (int x = 0; x < w; x++)
            {
                int s = x * 4, d = (y * w + x) * 4;
                // Swaps the B and R channels of the BGRA source to give RGBA; green and alpha keep
                // their positions.
                rgba[d] = row[s + 2];
                rgba[d + 1] = row[s + 1];
                rgba[d + 2] = row[s];
                rgba[d + 3] = row[s + 3];
            }
        }
        return rgba;
    }

    // ------------------------------------------------------------------ write

    private static void WriteOutput(ExportRequest req, IReadOnlyList<FrameLayers> frames)
    {
        switch (req.Format)
        {
            case ExportFormat.MultiPageTiff:
                ExportWriter.WriteLayerStacks(req.OutputPath, frames, req.Layers);
                break;
            // Each frame becomes its own set of layer stacks; the base name "out" yields
            // out_f0001_intensity.tif and so on, because WriteLayerStacks appends the layer
            // suffix.
            case ExportFormat.PerFrameTiff:
            {
                var dir = Path.GetDirectoryName(req.OutputPath) ?? ".";
                var name = Path.GetFileNameWithoutExtension(req.OutputPath);
                for (int i = 0; i < frames.Count; i++)
                    ExportWriter.WriteLayerStacks(Path.Combine(dir, $"{name}_f{i + 1:D4}.tif"),
                        new[] { frames[i] }, req.Layers);
                break;
            }
            case ExportFormat.Png:
                WritePng(req, frames);
                break;
        }
    }

    private static void WritePng(ExportRequest req, IReadOnlyList<FrameLayers> frames)
    {
        var dir = Path.GetDirectoryName(req.OutputPath) ?? ".";
        var name = Path.GetFileNameWithoutExtension(req.OutputPath);
        for (int i = 0; i < frames.Count; i++)
        {
            var f = frames[i];
            byte[]? rgba = f.CompositeRgba;    // PNG = the composite (what's on screen)
            // PNG writes only the composite; frames without a complete composite buffer are
            // skipped and leave a gap in the numbering.
            if (rgba is null || rgba.Length != f.Width * f.Height * 4) continue;
            // A single frame is written to the exact path chosen; several frames get four-digit,
            // 1-based suffixes.
            string path = frames.Count == 1 ? req.OutputPath
                : Path.Combine(dir, $"{name}_f{i + 1:D4}.png");
            SaveRgbaPng(path, f.Width, f.Height, rgba);
        }
    }

    private static unsafe void SaveRgbaPng(string path, int w, int h, byte[] rgba)
    {
        using var bmp = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
            PixelFormat.Rgba8888, AlphaFormat.Unpremul);
        using (var fb = bmp.Lock())
        {
            byte* dst = (byte*)fb.Address;
            int rowBytes = fb.RowBytes;
            for (int y = 0; y < h; y++)
                Marshal.Copy(rgba, y * w * 4, (IntPtr)(dst + (long)y * rowBytes), w * 4);
        }
        bmp.Save(path);
    }
}
