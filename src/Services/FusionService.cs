/*
 * Renders a fused intensity and lifetime preview bitmap from a frame's photon events on a
 * background thread. Each event position is mapped through the orientation into a square
 * coordinate space. The events are then counted into a fine luma grid, and their Dt values are
 * bucketed into a coarse chroma grid that gets a gated median estimate per cell. The luma counts
 * are optionally denoised and percentile-normalized to 0..1, and the coarse lifetime map is
 * upsampled to luma resolution. Both go to the renderer with a palette and a lifetime range, which
 * falls back to the 2nd–98th percentile of the cell estimates when no valid range is given.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Dravario.FLIM;
using VelbeTia.Models;
using Dravario.UI.Utils;

namespace VelbeTia.Services;

public sealed class FusionService : IFusionService
{
    /// <summary>
    /// Side of the square space events are mapped into; grid cells scale it down, e.g. with lumaN
    /// 512 a mapped x of 1000 lands in column 1000*512/4096 = 125.
    /// </summary>
    private const int Domain = 4096;
    private readonly IDenoiseService _denoise;

    public FusionService(IDenoiseService denoise)
        => _denoise = denoise;

    /// <summary>
    /// The token is passed to Task.Run and checked between stages, so cancellation surfaces through
    /// the returned task; a frame with no events yields null.
    /// </summary>
    public Task<WriteableBitmap?> RenderAsync(
        FrameData frame, AiSettings s, ImageOrientation orientation,
        (double Min, double Max) gate, (double Min, double Max) lifetimeRange,
        Color[,]? palette,
        CancellationToken ct = default)
        => Task.Run(() => Render(frame, s, orientation, gate, lifetimeRange, palette, ct), ct);

    private WriteableBitmap? Render(
        FrameData frame, AiSettings s, ImageOrientation orientation,
        (double Min, double Max) gate, (double Min, double Max) lifetimeRange,
        Color[,]? palette,
        CancellationToken ct)
    {
        // Floors keep the grids at least 32x32 and 8x8 whatever the settings hold.
        int lumaN = Math.Max(32, s.LumaResolution);
        int chromaN = Math.Max(8, s.ChromaResolution);

        // --- Orient + bin events into luma (for intensity) and chroma (for lifetime) grids
        var xs = frame.X;
        var ys = frame.Y;
        var dts = frame.Dt;
        // The shortest of the three arrays bounds the loop, so mismatched lengths never index past
        // an end.
        int n = Math.Min(Math.Min(xs.Length, ys.Length), dts.Length);
        if (n == 0) return null;

        var lx = new ushort[n]; var ly = new ushort[n];
        int ox = 0, oy = 0;
        for (int i = 0; i < n; i++)
        {
            orientation.Map(xs[i], ys[i], Domain, ref ox, ref oy);
            lx[i] = (ushort)ox; ly[i] = (ushort)oy;
        }
        ct.ThrowIfCancellationRequested();

        // Luma counts
        var lumaCounts = new int[lumaN, lumaN];
        for (int i = 0; i < n; i++)
        {
            int cx = lx[i] * lumaN / Domain, cy = ly[i] * lumaN / Domain;
            // The unsigned cast folds the negative and too-large checks into one compare; events
            // outside the grid are dropped.
            if ((uint)cx < (uint)lumaN && (uint)cy < (uint)lumaN) lumaCounts[cy, cx]++;
        }

        // Chroma buckets (counting sort) by coarse cell
        int C = chromaN * chromaN;
        var ccount = new int[C];
        for (int i = 0; i < n; i++)
        {
            int cx = lx[i] * chromaN / Domain, cy = ly[i] * chromaN / Domain;
            if ((uint)cx < (uint)chromaN && (uint)cy < (uint)chromaN) ccount[cy * chromaN + cx]++;
        }
        var coff = new int[C];
        int total = 0;
        // Prefix sum gives each cell its start offset in binned, e.g. counts [3,0,2] give offsets
        // [0,3,3] and total 5.
        for (int i = 0; i < C; i++) { coff[i] = total; total += ccount[i]; }
        var binned = new uint[total];
        // A copy is advanced while filling so coff still holds each cell's start for the
        // estimation pass.
        var cursor = (int[])coff.Clone();
        for (int i = 0; i < n; i++)
        {
            int cx = lx[i] * chromaN / Domain, cy = ly[i] * chromaN / Domain;
            // Must use the same cell formula and bounds test as the counting pass, or a cell's
            // cursor would run into the next cell's slot.
            if ((uint)cx < (uint)chromaN && (uint)cy < (uint)chromaN)
            {
                int cellIdx = cy * chromaN + cx;
                binned[cursor[cellIdx]++] = dts[i];
            }
        }
        ct.ThrowIfCancellationRequested();

        var estimator = LifetimeEstimators.Gated(Estimator.Median, gate.Min, gate.Max);
        var tauLo = new float[chromaN, chromaN];
        for (int cellIdx = 0; cellIdx < C; cellIdx++)
        {
            int off = coff[cellIdx], len = ccount[cellIdx];
            if (len <= 0) continue;
            // Each cell's slice is sorted in place before estimation; empty cells keep a lifetime
            // of 0, which the auto range later skips.
            Array.Sort(binned, off, len);
            var span = new ReadOnlyMemory<uint>(binned, off, len);
            // cellIdx was built as cy*chromaN+cx, so division and remainder give the row and the
            // column.
            tauLo[cellIdx / chromaN, cellIdx % chromaN] = (float)estimator(span);
        }

        // --- Luminance: denoised counts -> percentile-normalized 0..1
        var lumaField = BuildLuma(lumaCounts, s, ct);

        // --- Upsample chroma tau to luma resolution (guided-filter sharpened)
        float[,] tauHi = s.Upsampling switch
        {
            ChromaUpsampling.Guided => GuidedFilter.GuidedUpsample(
                tauLo,
                BoxDownsample(lumaField, chromaN), // low-res intensity guide
                lumaField,                         // high-res intensity guide
                s.GuidedRadius, s.GuidedEpsilon),
            ChromaUpsampling.Bilinear => GuidedFilter.Bilinear(tauLo, lumaN, lumaN),
            _ => GuidedFilter.Nearest(tauLo, lumaN, lumaN),
        };
        ct.ThrowIfCancellationRequested();

        (double Min, double Max) range;
        // An empty or inverted range (Max <= Min) selects the automatic range from the coarse
        // cells.
        if (lifetimeRange.Max <= lifetimeRange.Min)
        {
            range = PercentileRangeTau(tauLo, ccount, chromaN);
        }
        else
        {
            range = lifetimeRange;
        }

        var p = palette ?? Luts2D.Preview;
        return FusedImageRenderer.Render(tauHi, lumaField, p, range.Min, range.Max);
    }

    // ---------------- luminance: denoised counts -> [0,1] percentile-normalized ----------------
    private float[,] BuildLuma(int[,] counts, AiSettings s, CancellationToken ct)
    {
        int H = counts.GetLength(0), W = counts.GetLength(1);
        float[,] field;
        // The denoiser is blocked on synchronously because this already runs on a worker thread;
        // if it throws, the raw counts are used instead.
        if (s.Denoise && _denoise.IsAvailable)
        {
            try { field = _denoise.DenoiseAsync(counts, ct).GetAwaiter().GetResult(); }
            catch { field = ToFloat(counts); }
        }
        else field = ToFloat(counts);

        // Linear normalization between a low and a high percentile of the field.
        // PREVIEW_LUMA_LO/HI (fractions in 0..1) override the defaults.
        double min = double.MaxValue, max = double.MinValue;
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                double v = field[y, x];
                if (v < min) min = v;
                if (v > max) max = v;
            }
        // A flat field, including an all-zero one, gives an all-black luma.
        if (max <= min) return new float[H, W];

        double loFrac = EnvFrac("PREVIEW_LUMA_LO", 0.20); double hiFrac = EnvFrac("PREVIEW_LUMA_HI", 0.96);
        double lo = Percentile(field, min, max, loFrac), hi = Percentile(field, min, max, hiFrac);
        if (hi <= lo) { lo = min; hi = max; }                 // defensive fallback
        // Example: lo 2 and hi 10 map a value of 6 to 0.5; values below lo clamp to 0 and above hi
        // to 1.
        double den = Math.Max(1e-9, hi - lo);

        var luma = new float[H, W];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                luma[y, x] = (float)Math.Clamp((field[y, x] - lo) / den, 0.0, 1.0);
        return luma;
    }

    /// <summary>
    /// The value must parse with the invariant culture and lie in 0..1, so "0.3" is used while
    /// "1.5" or "0,3" falls back to the default.
    /// </summary>
    private static double EnvFrac(string name, double dflt)
        => double.TryParse(Environment.GetEnvironmentVariable(name),
               NumberStyles.Float, CultureInfo.InvariantCulture, out double v) && v >= 0 && v <= 1 ? v : dflt;

    /// <summary>
    /// Buckets values into 512 bins between from and rawMax and returns the upper edge of the first
    /// bin whose running count reaches frac of all pixels, i.e. from + (b+1)/512*span.
    /// </summary>
    private static double Percentile(float[,] f, double from, double rawMax, double frac)
    {
        int H = f.GetLength(0), W = f.GetLength(1);
        var hist = new long[512];
        double span = Math.Max(1e-9, rawMax - from);
        long total = 0;
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int b = (int)((f[y, x] - from) / span * 511.0);
                if (b < 0) b = 0; else if (b >= 512) b = 511;
                hist[b]++; total++;
            }
        long target = (long)(total * frac), acc = 0;
        for (int b = 0; b < 512; b++) { acc += hist[b]; if (acc >= target) return from + (b + 1.0) / 512.0 * span; }
        return rawMax;
    }

    /// <summary>
    /// Only non-empty cells with a positive estimate count. With fewer than two distinct values the
    /// range is (0,1); otherwise it runs from the left edge of the 2% bin to the right edge of the
    /// 98% bin. For example, lo 1, hi 5 and a 2% bin of 10 give a left edge of 1 + 10/512*4 ≈
    /// 1.078.
    /// </summary>
    private static (double L, double H) PercentileRangeTau(float[,] tauLo, int[] ccount, int chromaN)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < chromaN * chromaN; i++)
        {
            if (ccount[i] <= 0) continue;
            double v = tauLo[i / chromaN, i % chromaN];
            if (v <= 0) continue;
            if (v < lo) lo = v;
            if (v > hi) hi = v;
        }
        if (hi <= lo) return (0.0, 1.0);

        const int bins = 512;
        var hist = new long[bins];
        double span = hi - lo;
        long total = 0;

        for (int i = 0; i < chromaN * chromaN; i++)
        {
            if (ccount[i] <= 0) continue;
            double v = tauLo[i / chromaN, i % chromaN];
            if (v <= 0) continue;
            int b = (int)((v - lo) / span * (bins - 1));
            if (b < 0) b = 0;
            if (b >= bins) b = bins - 1;
            hist[b]++;
            total++;
        }

        if (total <= 0)
            return (lo, hi);

        // With fewer than 50 values target2 is 0, so bin 0 is taken at once and the left edge
        // equals lo.
        long target2 = (long)(total * 0.02);
        long target98 = (long)(total * 0.98);

        int low = 0;
        int high = bins - 1;
        long acc = 0;
        for (int b = 0; b < bins; b++)
        {
            acc += hist[b];
            if (acc >= target2) { low = b; break; }
        }
        acc = 0;
        for (int b = 0; b < bins; b++)
        {
            acc += hist[b];
            if (acc >= target98) { high = b; break; }
        }

        double left = lo + (low / (double)bins) * span;
        double right = lo + ((high + 1) / (double)bins) * span;
        if (right <= left)
            return (lo, hi);
        return (left, right);
    }

    private static float[,] ToFloat(int[,] c)
    {
        int H = c.GetLength(0), W = c.GetLength(1);
        var f = new float[H, W];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++) f[y, x] = c[y, x];
        return f;
    }

    /// <summary>
    /// Averages src into a c×c grid, e.g. H 512 and c 64 put rows 0..7 into cell row 0. Cells no
    /// source pixel maps to stay 0; GuidedUpsample needs this guide to match tauLo's size.
    /// </summary>
    private static float[,] BoxDownsample(float[,] src, int c)
    {
        int H = src.GetLength(0), W = src.GetLength(1);
        var dst = new float[c, c];
        var cnt = new int[c, c];
        for (int y = 0; y < H; y++)
        {
            int cy = Math.Min(c - 1, y * c / H);
            for (int x = 0; x < W; x++)
            {
                int cx = Math.Min(c - 1, x * c / W);
                dst[cy, cx] += src[y, x]; cnt[cy, cx]++;
            }
        }
        for (int y = 0; y < c; y++)
            for (int x = 0; x < c; x++)
                if (cnt[y, x] > 0) dst[y, x] /= cnt[y, x];
        return dst;
    }
}
