/*
 * Checks the photon-to-image chain piece by piece: the per-pixel decay fit on simulated
 * histograms, the gated lifetime estimators on a synthetic photon file, the TIFF layer-stack
 * export, which way FusionService lays x out on screen, the denoise model's output, and the
 * rejection of a photon file that lacks its millisecond index. The two tests that render or
 * denoise images run as AvaloniaFact on the headless Avalonia dispatcher; the rest are plain xUnit
 * facts.
 */
using Avalonia.Headless.XUnit;
using BitMiracle.LibTiff.Classic;
using Dravario.FLIM;
using PureHDF;
using VelbeTia.Models;
using VelbeTia.Services;
using Xunit;

namespace VelbeTia.Tests;

public class FlimTests
{
    [Fact]
    public void FitCore_recovers_a_mono_exponential_lifetime_and_zeroes_empty_and_unfittable_pixels()
    {
        const int w = 8, h = 8, channels = 256;
        const double nsPerBin = 0.05, tauNs = 2.0;
        // Fixed seed: every run sees the same histograms, so the tolerances below are checked
        // against one known sample.
        var rnd = new Random(7);
        var hist = new int[w * h * channels];
        for (int p = 2; p < w * h; p++)
            for (int i = 0; i < 400; i++)
            {
                // Inverse-CDF sampling: −ln(1 − u) is a unit exponential. It is scaled by τ / bin
                // = 2.0 / 0.05 = 40 channels and floored to a channel index.
                int k = (int)(-tauNs / nsPerBin * Math.Log(1 - rnd.NextDouble()));
                // Draws at channel 256 or beyond, about e^(−256/40) ≈ 0.2% of them, are dropped,
                // so each filled pixel holds a truncated exponential of slightly under 400
                // photons.
                if (k < channels) hist[p * channels + k]++;
            }
        // Pixel 0 stays empty; pixel 1 rises to the last channel, which no decay fits.
        hist[1 * channels + channels - 1] = 400;

        var r = FitCore.Run(new PixelDecays(w, h, channels, hist, nsPerBin), 1, 50);

        // Results are indexed [row, column] with pixel p at row p / w and column p % w, so pixels
        // 0 and 1 of the histogram array are [0, 0] and [0, 1].
        Assert.Equal(0f, r.TauNs[0, 0]);
        Assert.Equal(0f, r.TauNs[0, 1]);
        Assert.Equal(0f, r.Amplitude[0, 0]);
        // The median over the 62 filled pixels must land within 3%. A single pixel of about 400
        // photons is allowed 20%, because its estimate scatters by roughly 1/√400 = 5%.
        Assert.InRange(r.MedianTauNs, tauNs * 0.97, tauNs * 1.03);
        Assert.InRange(r.TauNs[h - 1, w - 1], tauNs * 0.8, tauNs * 1.2);
    }

    [Fact]
    public void Gated_estimators_give_the_file_lifetimes_inside_a_gate()
    {
        var path = SyntheticPhotons.NewFile();
        using var file = PhotonFile.Open(path);
        // A 100 ms file has an index of 101 entries, the last being the total photon count.
        Assert.Equal(TimeSpan.FromMilliseconds(100), file.Duration);
        var ms = file.MillisecondIndex;
        // ms[^1] − ms[^2] is the photon count of the last millisecond and ms[1] − ms[0] that of
        // the first, so the last must hold over twice as many.
        Assert.True(ms[^1] - ms[^2] > 2 * (ms[1] - ms[0]));   // the count rate rises
        var frame = file.Read(TimeSpan.Zero, file.Duration);
        // Reading the whole duration returns photons ms[0] .. ms[100]. For the count to equal
        // ms[^1], ms[0] must also be 0.
        Assert.Equal((int)ms[^1], frame.Count);

        // As FusionService feeds it: ascending dt values of one region, gate in channels.
        uint[] Sorted(bool left) => Enumerable.Range(0, frame.Count)
            .Where(i => frame.X[i] < 2048 == left).Select(i => (uint)frame.Dt[i]).Order().ToArray();
        // Sorted's filter reads (X < 2048) == left, since < binds tighter than ==. Order sorts
        // ascending, which the estimators' binary search for the gate edges needs.
        var (left, right) = (Sorted(true), Sorted(false));
        foreach (var est in new[] { Estimator.Mean, Estimator.Median })
        {
            // With a gate of 10..1000 channels, Mean gives the gated mean minus 10 and Median
            // gives (median − 10) / ln 2. Both equal the lifetime, because an exponential keeps
            // its shape past any start point. Multiplying by NsPerChannel turns channels into ns.
            var tau = LifetimeEstimators.Gated(est, 10, 1000);
            Assert.InRange(tau(left) * file.NsPerChannel, 1.9, 2.1);
            Assert.InRange(tau(right) * file.NsPerChannel, 3.8, 4.2);
        }
    }

    [Fact]
    public void WriteLayerStacks_writes_three_stacks_with_a_page_per_frame()
    {
        const int w = 3, h = 2;
        var frames = Enumerable.Range(0, 2).Select(i => new FrameLayers
        {
            Width = w, Height = h, Name = $"frame {i}",
            Intensity = Enumerable.Range(0, w * h).Select(v => (uint)(v + 100 * i)).ToArray(),
            LifetimeNs = Enumerable.Range(0, w * h).Select(v => v * 0.5f + i).ToArray(),
            CompositeRgba = Enumerable.Range(0, w * h * 4).Select(v => (byte)(v + i)).ToArray(),
        }).ToList();
        // A fresh temporary folder each run, so the suffixed files checked below cannot be left
        // over from an earlier run.
        var output = Path.Combine(Directory.CreateTempSubdirectory("velbetia-export").FullName, "out.tif");

        var written = ExportWriter.WriteLayerStacks(output, frames, ExportLayers.All);

        // ExportLayers.All yields one stack per layer, named from the output with the suffixes
        // _intensity, _lifetime-ns and _composite.
        Assert.Equal(3, written.Count);
        // Pixel (x 2, y 1) of page 1 (the second frame).
        var expected = new Dictionary<string, byte[]>
        {
            ["intensity"] = BitConverter.GetBytes(105u),
            ["lifetime-ns"] = BitConverter.GetBytes(3.5f),
            ["composite"] = [21, 22, 23, 24],
        };
        // Pixel (2, 1) is flat index 1 · 3 + 2 = 5. That gives intensity 5 + 100 = 105, lifetime 5
        // · 0.5 + 1 = 3.5, and composite bytes 4 · 5 + 1 .. 4 · 5 + 4 = 21..24.
        foreach (var (suffix, pixel) in expected)
        {
            var path = Path.Combine(Path.GetDirectoryName(output)!, $"out_{suffix}.tif");
            Assert.Contains(path, written);
            using var tif = Tiff.Open(path, "r");
            // One page per frame; SetDirectory(1) selects the second.
            Assert.Equal(2, tif.NumberOfDirectories());
            Assert.True(tif.SetDirectory(1));
            var row = new byte[tif.ScanlineSize()];
            tif.ReadScanline(row, 1);
            // Scanline 1 is row y = 1. Skipping two pixels' worth of bytes (4 per pixel in every
            // layer here) reaches column x = 2.
            Assert.Equal(pixel, row.Skip(2 * pixel.Length).Take(pixel.Length).ToArray());
        }
    }

    [AvaloniaFact]
    public async Task FusionService_draws_x_as_columns()
    {
        // Photons only in the left quarter (x < 1024), over every y.
        var rnd = new Random(3);
        const int n = 200_000;
        var x = new ushort[n]; var y = new ushort[n]; var dt = new ushort[n];
        for (int i = 0; i < n; i++) { x[i] = (ushort)rnd.Next(1024); y[i] = (ushort)rnd.Next(4096); dt[i] = (ushort)rnd.Next(1, 200); }
        using var denoise = new DenoiseService();

        using var bmp = (await new FusionService(denoise).RenderAsync(new FrameData(x, y, dt), new AiSettings(),
            default, (0, 0), (0, 0), null))!;

        int size = bmp.PixelSize.Width, left = 0, elsewhere = 0;
        // Each pixel is read as 4 bytes at row · RowBytes + column · 4, so any nonzero colour or
        // alpha counts as lit.
        using var fb = bmp.Lock();
        for (int r = 0; r < size; r++)
            for (int c = 0; c < size; c++)
                if (System.Runtime.InteropServices.Marshal.ReadInt32(fb.Address + r * fb.RowBytes + c * 4) != 0)
                    if (c < size / 4) left++; else elsewhere++;
        // At least half of the left quarter's size²/4 pixels must be lit and none outside it;
        // drawing x as rows would light the top quarter instead.
        Assert.True(left > size * size / 8);
        Assert.Equal(0, elsewhere);
    }

    [AvaloniaFact]
    public async Task DenoiseService_with_the_shipped_model_returns_the_3x3_mean()
    {
        var counts = new int[5, 6];
        // Values (7x + 3y) mod 11 lie in 0..10 and differ between neighbours, so an averaging
        // error shows.
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 6; x++) counts[y, x] = (x * 7 + y * 3) % 11;
        using var service = new DenoiseService();

        var output = await service.DenoiseAsync(counts);

        Assert.Equal(5, output.GetLength(0));
        Assert.Equal(6, output.GetLength(1));
        for (int y = 0; y < 5; y++)
            for (int x = 0; x < 6; x++)
            {
                double sum = 0; int n = 0;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        if ((uint)(y + dy) < 5 && (uint)(x + dx) < 6) { sum += counts[y + dy, x + dx]; n++; }
                Assert.Equal(sum / n, output[y, x], 4);
            }
    }

    [Fact]
    public void PhotonFile_without_the_ms_index_fails_naming_it()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("velbetia-bad").FullName, "bad.photons");
        // Writes /photons with x, y, dt and dt_channel but no ms. Open checks the four datasets in
        // that order, so it passes the first three and fails on ms.
        new H5File
        {
            ["photons"] = new H5Group
            {
                ["x"] = new ushort[] { 1 }, ["y"] = new ushort[] { 1 }, ["dt"] = new ushort[] { 1 },
                Attributes = new() { ["dt_channel"] = 0.05 },
            },
        }.Write(path);

        var e = Assert.Throws<InvalidDataException>(() => PhotonFile.Open(path));
        Assert.Contains("/photons/ms", e.Message);
    }
}
