/*
 * Exercises the shared preview session from the app's container against synthetic photon files,
 * checking each thing it derives against an independent read of the same file. Every test starts
 * with Open, which resets orientation, gate and binning before setting the file name, waits for
 * data or an error, and then renders the whole file. Settle pumps UI jobs until the session is
 * idle, because the histograms push their windows back after each update. All tests share one
 * session, so each test puts back what it changes, either in a finally block or by opening a fresh
 * file.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BitMiracle.LibTiff.Classic;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.FLIM;
using Microsoft.Extensions.DependencyInjection;
using VelbeTia.Models;
using VelbeTia.Services;
using Xunit;

namespace VelbeTia.Tests;

public class SessionTests
{
    /// <summary>
    /// Resolved from the container on every access rather than kept in a field.
    /// </summary>
    private static IPreviewSession Session => Ioc.Default.GetRequiredService<IPreviewSession>();
    /// <summary>
    /// The default synthetic file is 100 ms long, so this window spans all of it.
    /// </summary>
    private static readonly TimeSpan Whole = TimeSpan.FromMilliseconds(100);

    /// <summary>Runs the UI jobs until the session has come to rest (the histograms push their windows after each update).</summary>
    private static Task Settle(Func<bool>? done = null)
        => Wait.Until(() => !Session.IsBusy && (done?.Invoke() ?? true));

    /// <summary>Opens a fresh synthetic file at identity orientation, the given binning, no intensity gate, whole file in view.</summary>
    private static async Task<string> Open(int binning = 8, int durationMs = 100)
    {
        var path = SyntheticPhotons.NewFile(durationMs);
        // The default orientation is the identity, which clears any rotation an earlier test left
        // behind.
        Session.Orientation = default;
        Session.GateIntensity = false;
        Session.Binning = binning;
        Session.FileName = path;
        // Waits for either an intensity image or an error. An empty Error means success, so the
        // assert below fails the test with the session's reason.
        await Settle(() => Session.IntensityData is not null || Session.Error != "");
        Assert.Equal("", Session.Error);
        // Later comparisons against Read(path, 0, Whole) rely on the whole file being in view.
        await Session.RenderFrameAsync(TimeSpan.Zero, Whole);
        await Settle();
        return path;
    }

    /// <summary>
    /// Opens its own handle, independent of the session, so the result is a reference to compare
    /// the session's products against.
    /// </summary>
    private static FrameData Read(string path, TimeSpan offset, TimeSpan duration)
    {
        using var f = PhotonFile.Open(path);
        return f.Read(offset, duration);
    }

    /// <summary>
    /// The foreach casts each element to int, so this only suits int arrays such as the intensity
    /// image. It adds into a long.
    /// </summary>
    private static long Sum(Array a)
    {
        long s = 0;
        foreach (int v in a) s += v;
        return s;
    }

    /// <summary>
    /// Drops zeros (pixels with nothing to report), sorts and takes the upper middle: with 4
    /// positive values it returns index 2. It throws if no value is positive.
    /// </summary>
    private static double MedianOf(IEnumerable<float> v)
    {
        var s = v.Where(t => t > 0).Order().ToArray();
        return s[s.Length / 2];
    }

    [AvaloniaFact]
    public async Task Opening_builds_counts_lifetimes_decay_and_count_rate_from_the_file()
    {
        // Binning 64 over the 0..4095 coordinate range gives a 64×64 image.
        var path = await Open(binning: 64);
        var frame = Read(path, TimeSpan.Zero, Whole);
        using (var f = PhotonFile.Open(path))
        {
            // Each entry is the photon index at a millisecond boundary, so a consecutive
            // difference is the photons in that millisecond. Times 1000 this gives a per-second
            // rate, e.g. 1500 photons becomes 1,500,000.
            var ms = f.MillisecondIndex;
            Assert.Equal(ms.Length - 1, Session.CountRate.Length);
            for (int k = 0; k < Session.CountRate.Length; k++)
                Assert.Equal((long)(ms[k + 1] - ms[k]) * 1000, Session.CountRate[k]);
            Assert.Equal(f.Duration, Session.FileDuration);
            Assert.Equal(f.NsPerChannel, Session.NsPerChannel);
        }

        Assert.Equal(frame.Count, Session.PhotonCount);
        var intensity = Assert.IsType<int[,]>(Session.IntensityData);
        Assert.Equal(64, intensity.GetLength(0));
        Assert.Equal(frame.Count, Sum(intensity));
        // Rebuilds the decay independently by counting each photon's dt channel.
        var decay = new long[Session.DecayCounts.Length];
        foreach (var dt in frame.Dt) decay[dt]++;
        Assert.Equal(decay, Session.DecayCounts);
        Assert.Equal(Session.DecayCounts.Length, Session.DecayMaxChannel);

        // Left half (columns below n/2) 2 ns, right half 4 ns, whatever gate the decay histogram set.
        foreach (var estimator in new[] { Estimator.Median, Estimator.Mean })
        {
            Session.Estimator = estimator;
            await Settle();
            var tau = Assert.IsType<float[,]>(Session.LifetimeNsData);
            // Indexing is [row, column], so i % 64 is the row and i / 64 the column. i in 0..2047
            // therefore covers columns 0..31, which is the x < 2048 half where the synthetic
            // lifetime is 2 ns.
            var left = Enumerable.Range(0, 32 * 64).Select(i => tau[i % 64, i / 64]);
            var right = Enumerable.Range(32 * 64, 32 * 64).Select(i => tau[i % 64, i / 64]);
            Assert.InRange(MedianOf(left), 1.7, 2.3);
            Assert.InRange(MedianOf(right), 3.4, 4.6);
        }
        // Sets the estimator back to the median so later tests see the default.
        Session.Estimator = Estimator.Median;
        Assert.True(Session.LifetimeHistCounts.Sum() > 0 && Session.LifetimeMaxChannel > 0);
        // One histogram entry per pixel: 64 × 64 = 4096.
        Assert.Equal(64 * 64, Session.IntensityHistCounts.Sum());

        // A file that is not a photon file: the reason, and no frame left over.
        var bad = Path.Combine(Path.GetDirectoryName(path)!, "bad.photons");
        // Plain text is not a valid photon file. The session must report an error and clear the
        // image, bitmap and decay.
        File.WriteAllText(bad, "text");
        Session.FileName = bad;
        await Settle(() => Session.Error != "");
        Assert.Null(Session.IntensityData);
        Assert.Null(Session.DisplayBitmap);
        Assert.Empty(Session.DecayCounts);
        // Leaves the session with a valid file rather than in the error state for later tests.
        await Open();
    }

    [AvaloniaFact]
    public async Task Gate_intensity_counts_only_photons_inside_the_gate()
    {
        await Open();
        var total = Session.PhotonCount;
        // Gate bounds are in dt channels, the same units as each photon's Dt.
        var gate = (Min: 20.0, Max: 60.0);
        try
        {
            Session.Gate = gate;
            Session.GateIntensity = true;
            await Settle();
            // The decay histogram's own window may have moved the gate again: count against the one in force.
            gate = Session.Gate;
            // The gate is half-open: Min is counted and Max is not.
            long inside = Session.CurrentFrame!.Value.Dt.Count(dt => dt >= gate.Min && dt < gate.Max);
            // At least one photon must fall inside and one outside, or the equality below would
            // hold even with no gating.
            Assert.InRange(inside, 1L, total - 1);
            Assert.Equal(inside, Sum(Session.IntensityData!));
        }
        finally { Session.GateIntensity = false; }
        // With gating off, every photon counts again.
        await Settle();
        Assert.Equal(total, Sum(Session.IntensityData!));
    }

    [AvaloniaFact]
    public async Task Binning_sets_the_image_size_and_rotation_turns_it()
    {
        // 4096 / 16 = 256 pixels a side.
        await Open(binning: 16);
        var before = (int[,])Session.IntensityData!;
        Assert.Equal(256, before.GetLength(0));
        Assert.Equal(256, Session.DisplayBitmap.PixelSize.Width);
        Assert.Equal(256, Session.IntensityBitmap.PixelSize.Height);
        try
        {
            var turn = new ImageOrientation(90, false, false);
            Session.Orientation = turn;
            await Settle();
            // Each pixel's photons land where Map sends its centre.
            var after = (int[,])Session.IntensityData!;
            int ox = 0, oy = 0;
            for (int i = 0; i < 256; i++)
                for (int j = 0; j < 256; j++)
                {
                    // Takes the centre of pixel (i, j) in the 4096 coordinate space, e.g. (8, 8)
                    // for the first pixel, and maps it. Dividing the result by 16 gives the target
                    // cell.
                    turn.Map(j * 16 + 8, i * 16 + 8, 4096, ref ox, ref oy);
                    Assert.Equal(before[i, j], after[oy / 16, ox / 16]);
                }
            // Guards against a rotation that left the image unchanged, which would let the loop
            // pass trivially.
            Assert.NotEqual(before.Cast<int>(), after.Cast<int>());
        }
        finally { Session.Orientation = default; }
        // 4096 / 8 = 512 pixels a side, checked in both the data and the lifetime bitmap.
        Session.Binning = 8;
        await Settle();
        Assert.Equal(512, ((int[,])Session.IntensityData!).GetLength(1));
        Assert.Equal(512, Session.LifetimeBitmap.PixelSize.Width);
    }

    [AvaloniaFact]
    public async Task A_prefetched_window_is_rendered_from_the_cache_not_the_file()
    {
        var path = await Open();
        TimeSpan at = TimeSpan.FromMilliseconds(40), other = TimeSpan.FromMilliseconds(70), len = TimeSpan.FromMilliseconds(20);
        var expected = Read(path, at, len);
        var expectedOther = Read(path, other, len);
        // Loads the 40–60 ms window before the file is overwritten below.
        await Session.PrefetchFrameAsync(at, len);

        // Overwrite the open file in place: reads from it now fail or give other photons.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            fs.Write(new byte[fs.Length]);
        // Rendering a window that was not prefetched either throws or yields photons other than
        // the originals, which shows that it really reads the zeroed file.
        var ex = await Record.ExceptionAsync(() => Session.RenderFrameAsync(other, len));
        Assert.True(ex is not null || !Session.CurrentFrame!.Value.X.SequenceEqual(expectedOther.X));

        // The prefetched window still matches the original photons, so it came from the cache.
        await Session.RenderFrameAsync(at, len);
        Assert.Equal(expected.X, Session.CurrentFrame!.Value.X);
        Assert.Equal(expected.Count, Sum(Session.IntensityData!));
        await Settle();
        // The current file is now zeroed, so a fresh one is opened for later tests.
        await Open();
    }

    [AvaloniaFact]
    public async Task Export_of_all_frames_writes_a_page_each_and_restores_the_view()
    {
        var path = await Open();
        var view = (Offset: TimeSpan.FromMilliseconds(30), Duration: TimeSpan.FromMilliseconds(25));
        await Session.RenderFrameAsync(view.Offset, view.Duration);
        var output = Path.Combine(Directory.CreateTempSubdirectory("velbetia-session").FullName, "all.tif");
        await Ioc.Default.GetRequiredService<IExportService>().ExportAsync(new ExportRequest
        {
            Scope = ExportScope.AllFrames,
            Format = ExportFormat.MultiPageTiff,
            Layers = ExportLayers.Intensity,
            OutputPath = output,
        });
        // The intensity layer is written as all_intensity.tif beside the requested name. The view
        // is 25 ms of a 100 ms file, so 100 / 25 = 4 pages.
        using (var tif = Tiff.Open(Path.Combine(Path.GetDirectoryName(output)!, "all_intensity.tif"), "r"))
            Assert.Equal(4, tif.NumberOfDirectories());

        await Settle();
        // After the export the session is back at the view it had beforehand, with that window's
        // photon count.
        Assert.Equal(view, (Session.Offset, Session.Duration));
        Assert.Equal(Read(path, view.Offset, view.Duration).Count, Session.PhotonCount);
        // Returns to the whole-file view.
        await Session.RenderFrameAsync(TimeSpan.Zero, Whole);
    }

    [AvaloniaFact]
    public async Task A_fit_result_fills_the_fit_data_and_bitmap_until_cleared()
    {
        await Open(binning: 64);
        var fit = Ioc.Default.GetRequiredService<IFitService>();
        var result = await fit.FitCurrentFrameAsync(1, 50);
        Assert.NotNull(result);
        try
        {
            Session.SetFitResult(result!);
            var tau = Assert.IsType<float[,]>(Session.FitTauNsData);
            Assert.Equal(64, tau.GetLength(0));
            // The bands here are wider than for the estimators above: 1.6–2.4 ns and 3.2–4.8 ns.
            Assert.InRange(MedianOf(Enumerable.Range(0, 32 * 64).Select(i => tau[i % 64, i / 64])), 1.6, 2.4);
            Assert.InRange(MedianOf(Enumerable.Range(32 * 64, 32 * 64).Select(i => tau[i % 64, i / 64])), 3.2, 4.8);
            Assert.Equal(result!.MedianTauNs, Session.FitMedianTauNs);
            Assert.True(Session.FitTauHistCounts.Sum() > 0 && Session.FitTauMaxNs > 4);
            // While a fit is set, its bitmap is separate from the lifetime bitmap and has the
            // fit's own 64-pixel width.
            Assert.NotSame(Session.LifetimeBitmap, Session.FitBitmap);
            Assert.Equal(64, Session.FitBitmap.PixelSize.Width);
            Session.DisplayMode = DisplayMode.Fit;
            // In Fit mode the displayed bitmap is the fit bitmap itself.
            Assert.Same(Session.FitBitmap, Session.DisplayBitmap);
        }
        finally
        {
            Session.DisplayMode = DisplayMode.Lifetime;
            // Passing null clears the fit result.
            Session.SetFitResult(null!);
            fit.ClearCache();   // else the next file raises the pending fit cache prompt
        }
        Assert.Null(Session.FitTauNsData);
        // Once cleared, the fit data is null and FitBitmap is the same object as the lifetime
        // bitmap.
        Assert.Same(Session.LifetimeBitmap, Session.FitBitmap);
    }
}
