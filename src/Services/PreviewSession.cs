using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Dravario.FLIM;
using Dravario.UI.Utils;
using VelbeTia.Models;

namespace VelbeTia.Services;

/// <summary>
/// The preview's viewing state: opens a photon file, builds the per-pixel data of the current
/// time window off the UI thread and colours it into bitmaps. Pixel arrays are [oy, ox] of
/// ImageOrientation.Map: rows, then columns, as the bitmaps draw them.
/// </summary>
public sealed class PreviewSession : IPreviewSession
{
    private const int Domain = 4096;
    private const int HistBins = 500;

    /// <summary>Everything built from one window's photons.</summary>
    private sealed record Built(FrameData Frame, int[,] Intensity, float[,] LifetimeNs, long[] Decay,
                                long[] IntensityHist, int IntensityMax, long[] LifetimeHist, int LifetimeMax);

    private readonly IFrameDataCache _cache = new FrameDataCache();
    private readonly SemaphoreSlim _gate = new(1, 1);   // serialises opens and renders
    private PhotonFile? _file;
    private CancellationTokenSource? _renderCts;
    private int _busy;
    private Built? _b;
    private FitResult? _fit;
    private WriteableBitmap? _intensityBmp, _lifetimeBmp, _fitBmp;

    private string _fileName = "";
    private TimeSpan _offset, _duration = TimeSpan.FromSeconds(30);
    private int _binning = 8;
    private (double Min, double Max) _intensityWindow, _gateWindow, _lifetimeRange, _fitTauRange;
    private IntensityScale _scale;
    private double _gamma = 1.0;
    private Color[] _palette = Luts1D.BlackWhiteLab;
    private Color[,]? _palette2D;
    private Estimator _estimator;
    private bool _gateIntensity;
    private ImageOrientation _orientation;
    private DisplayMode _displayMode = DisplayMode.Lifetime;

    public string FileName
    {
        get => _fileName;
        set { if (_fileName == value) return; _fileName = value; Open(value); }
    }
    public TimeSpan Offset { get => _offset; set => Set(ref _offset, value, true); }
    public TimeSpan Duration { get => _duration; set => Set(ref _duration, value, true); }
    public int Binning { get => _binning; set => Set(ref _binning, value, true); }
    public Estimator Estimator { get => _estimator; set => Set(ref _estimator, value, true); }
    public (double Min, double Max) Gate { get => _gateWindow; set => Set(ref _gateWindow, value, true); }
    public bool GateIntensity { get => _gateIntensity; set => Set(ref _gateIntensity, value, true); }
    public ImageOrientation Orientation { get => _orientation; set => Set(ref _orientation, value, true); }
    public (double Min, double Max) IntensityWindow { get => _intensityWindow; set => Set(ref _intensityWindow, value, false); }
    public IntensityScale Scale { get => _scale; set => Set(ref _scale, value, false); }
    public double Gamma { get => _gamma; set => Set(ref _gamma, value, false); }
    public Color[] Palette { get => _palette; set => Set(ref _palette, value, false); }
    public Color[,]? Palette2D { get => _palette2D; set => Set(ref _palette2D, value, false); }
    public (double Min, double Max) LifetimeRange { get => _lifetimeRange; set => Set(ref _lifetimeRange, value, false); }
    public (double Min, double Max) FitTauRange { get => _fitTauRange; set => Set(ref _fitTauRange, value, false); }
    public DisplayMode DisplayMode { get => _displayMode; set => Set(ref _displayMode, value, false); }

    public WriteableBitmap IntensityBitmap => _intensityBmp!;
    public WriteableBitmap LifetimeBitmap => _lifetimeBmp!;
    public WriteableBitmap FitBitmap => _fitBmp ?? _lifetimeBmp!;
    public WriteableBitmap DisplayBitmap => _displayMode switch
    {
        DisplayMode.Lifetime => LifetimeBitmap,
        DisplayMode.Fit => FitBitmap,
        _ => IntensityBitmap,
    };
    public long[] DecayCounts => _b?.Decay ?? [];
    public long[] IntensityHistCounts => _b?.IntensityHist ?? [];
    public int IntensityMax => _b?.IntensityMax ?? 0;
    public long[] LifetimeHistCounts => _b?.LifetimeHist ?? [];
    public int DecayMaxChannel => _b?.Decay.Length ?? 0;
    public int LifetimeMaxChannel => _b?.LifetimeMax ?? 0;
    public long[] CountRate { get; private set; } = [];
    public double NsPerChannel { get; private set; }
    public FrameData? CurrentFrame => _b?.Frame;
    public Array? IntensityData => _b?.Intensity;
    public Array? LifetimeNsData => _b?.LifetimeNs;
    public Array? FitTauNsData => _fit?.TauNs;
    public double FitMedianTauNs => _fit?.MedianTauNs ?? 0;
    public long[] FitTauHistCounts { get; private set; } = [];
    public double FitTauMaxNs { get; private set; }
    public TimeSpan FileDuration { get; private set; }
    public long PhotonCount => _b?.Frame.Count ?? 0;
    public string Error { get; private set; } = "";
    public bool IsBusy => Volatile.Read(ref _busy) > 0;

    public event Action? Updated;

    private void Set<T>(ref T field, T value, bool render)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        if (render) Rerender(); else Recolor();
    }

    // ── file ────────────────────────────────────────────────────────────────

    private async void Open(string path)
    {
        _renderCts?.Cancel();
        Interlocked.Increment(ref _busy);
        Clear("");
        string? error = null;
        await _gate.WaitAsync();
        try
        {
            _file?.Dispose();
            _file = null;
            _cache.Clear();
            // A newer open waiting behind this one leaves the file closed for it; no name closes it.
            if (path == _fileName && !string.IsNullOrEmpty(path))
            {
                var (file, rate) = await Task.Run(() =>
                {
                    var f = PhotonFile.Open(path);
                    return (f, CountRateOf(f.MillisecondIndex));
                });
                if (path != _fileName) file.Dispose();
                else
                {
                    _file = file;
                    FileDuration = file.Duration;
                    NsPerChannel = file.NsPerChannel;
                    CountRate = rate;
                }
            }
        }
        catch (Exception ex) { error = ex.Message; }
        finally { _gate.Release(); }
        // The render counts itself busy before the open stops counting, so IsBusy never drops between them.
        if (error is null && _file is not null && path == _fileName) Rerender();
        Interlocked.Decrement(ref _busy);
        if (error is not null && path == _fileName) Clear(error);
    }

    /// <summary>Counts per second in up to 500 bins over the whole file, from the ms index.</summary>
    private static long[] CountRateOf(ulong[] ms)
    {
        int total = ms.Length - 1, bins = Math.Min(HistBins, total);
        if (bins <= 0) return [];
        var rate = new long[bins];
        for (int k = 0; k < bins; k++)
        {
            int a = (int)((long)total * k / bins), b = (int)((long)total * (k + 1) / bins);
            rate[k] = (long)Math.Round((ms[b] - ms[a]) * 1000.0 / (b - a));
        }
        return rate;
    }

    private void Clear(string error)
    {
        _b = null;
        _fit = null;
        _intensityBmp = _lifetimeBmp = _fitBmp = null;
        FitTauHistCounts = [];
        FitTauMaxNs = 0;
        CountRate = [];
        FileDuration = TimeSpan.Zero;
        NsPerChannel = 0;
        Error = error;
        Updated?.Invoke();
    }

    // ── rendering ───────────────────────────────────────────────────────────

    private async void Rerender()
    {
        if (_file is null) return;
        _renderCts?.Cancel();
        var cts = _renderCts = new CancellationTokenSource();
        try { await RenderAsync(null, cts.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Error = ex.Message;
            Updated?.Invoke();
        }
    }

    public async Task RenderFrameAsync(TimeSpan offset, TimeSpan duration, CancellationToken ct = default)
    {
        _offset = offset;
        _duration = duration;
        await RenderAsync((offset, duration), ct);
    }

    /// <summary>Builds a window (the current one when null) and publishes it on the UI thread.</summary>
    private async Task RenderAsync((TimeSpan Offset, TimeSpan Duration)? window, CancellationToken ct)
    {
        Interlocked.Increment(ref _busy);
        bool busy = true;
        try
        {
            await _gate.WaitAsync(ct);
            try
            {
                var file = _file;
                if (file is null) return;
                var (offset, duration) = window ?? (_offset, _duration);
                string name = _fileName;
                int binning = Math.Clamp(_binning, 1, Domain);
                var (estimator, gate, gateIntensity, orientation, ns) = (_estimator, _gateWindow, _gateIntensity, _orientation, NsPerChannel);
                var built = await Task.Run(() => Build(Load(file, name, offset, duration), binning,
                                                       estimator, gate, gateIntensity, orientation, ns, ct), ct);
                ct.ThrowIfCancellationRequested();
                void Publish()
                {
                    _b = built;
                    Interlocked.Decrement(ref _busy);
                    busy = false;
                    Recolor();
                }
                if (Dispatcher.UIThread.CheckAccess()) Publish();
                else await Dispatcher.UIThread.InvokeAsync(Publish);
            }
            finally { _gate.Release(); }
        }
        finally { if (busy) Interlocked.Decrement(ref _busy); }
    }

    private FrameData Load(PhotonFile file, string name, TimeSpan offset, TimeSpan duration)
    {
        if (_cache.TryGet(name, offset.Ticks, duration.Ticks, out var data)) return data;
        data = file.Read(offset, duration);
        _cache.Store(name, offset.Ticks, duration.Ticks, in data);
        return data;
    }

    public Task PrefetchFrameAsync(TimeSpan offset, TimeSpan duration, CancellationToken ct = default)
    {
        var file = _file;
        var name = _fileName;
        if (file is null) return Task.CompletedTask;
        return Task.Run(() =>
        {
            try { Load(file, name, offset, duration); }
            catch (Exception) { }   // a file closed meanwhile: the render reads it again
        }, ct);
    }

    private static Built Build(FrameData fd, int binning, Estimator estimator, (double Min, double Max) gate,
                               bool gateIntensity, ImageOrientation orientation, double ns, CancellationToken ct)
    {
        int n = Domain / binning, count = fd.Count;
        bool gated = gate.Max > gate.Min;
        var xs = fd.X; var ys = fd.Y; var dts = fd.Dt;
        var intensity = new int[n, n];
        var pixOf = new int[count];
        var pixCount = new int[n * n];
        var dtCount = new long[65536];
        int maxDt = -1, ox = 0, oy = 0;
        for (int i = 0; i < count; i++)
        {
            orientation.Map(xs[i], ys[i], Domain, ref ox, ref oy);
            int cx = ox * n / Domain, cy = oy * n / Domain, dt = dts[i];
            dtCount[dt]++;
            if (dt > maxDt) maxDt = dt;
            if ((uint)cx >= (uint)n || (uint)cy >= (uint)n) { pixOf[i] = -1; continue; }
            int p = pixOf[i] = cx * n + cy;
            pixCount[p]++;
            if (!gateIntensity || !gated || (dt >= gate.Min && dt < gate.Max)) intensity[cy, cx]++;
        }
        ct.ThrowIfCancellationRequested();

        // Counting sort by dt, then a stable one by pixel: each pixel's dt values come out ascending.
        var byDt = new int[count];
        var dtPos = new int[maxDt + 1];
        for (int d = 0, acc = 0; d <= maxDt; d++) { dtPos[d] = acc; acc += (int)dtCount[d]; }
        for (int i = 0; i < count; i++) byDt[dtPos[dts[i]]++] = i;
        var pixEnd = new int[n * n];
        for (int p = 0, acc = 0; p < pixEnd.Length; p++) { pixEnd[p] = acc; acc += pixCount[p]; }
        var sorted = new uint[count];
        foreach (int i in byDt)
            if (pixOf[i] >= 0) sorted[pixEnd[pixOf[i]]++] = dts[i];
        ct.ThrowIfCancellationRequested();

        var lifetimeNs = new float[n, n];
        Parallel.For(0, n, new ParallelOptions { CancellationToken = ct },
            () => LifetimeEstimators.Gated(estimator, gate.Min, gate.Max),
            (cx, _, est) =>
            {
                for (int cy = 0; cy < n; cy++)
                {
                    int p = cx * n + cy, len = pixCount[p];
                    if (len > 0) lifetimeNs[cy, cx] = (float)(est(new ReadOnlyMemory<uint>(sorted, pixEnd[p] - len, len)) * ns);
                }
                return est;
            }, _ => { });

        int iMax = 0;
        foreach (int v in intensity) if (v > iMax) iMax = v;
        var iHist = new long[Math.Min(HistBins, iMax)];
        if (iMax > 0)
            foreach (int v in intensity) iHist[Math.Min(iHist.Length - 1, (int)((long)v * iHist.Length / iMax))]++;

        // Lifetime histogram over pixels with a lifetime, in channels over [0, LifetimeMax].
        double tMax = 0, perNs = ns > 0 ? 1 / ns : 1;
        foreach (float t in lifetimeNs) if (t * perNs > tMax) tMax = t * perNs;
        int lMax = (int)Math.Ceiling(tMax);
        var lHist = new long[lMax > 0 ? HistBins : 0];
        if (lMax > 0)
            foreach (float t in lifetimeNs)
                if (t > 0) lHist[Math.Min(HistBins - 1, (int)(t * perNs / lMax * HistBins))]++;

        var decay = new long[maxDt + 1];
        Array.Copy(dtCount, decay, decay.Length);
        return new Built(fd, intensity, lifetimeNs, decay, iHist, iMax, lHist, lMax);
    }

    // ── colouring ───────────────────────────────────────────────────────────

    /// <summary>Colours the built data into the bitmaps (no photon work) and raises Updated.</summary>
    private void Recolor()
    {
        if (_b is { } b)
        {
            var (lo, hi) = _intensityWindow.Max > _intensityWindow.Min ? _intensityWindow : (0, b.IntensityMax);
            _intensityBmp = RenderIntensity(b.Intensity, b.IntensityMax, lo, hi);
            var pal = _palette2D ?? Luts2D.Preview;
            int top = (int)Math.Ceiling(hi);
            double ns = NsPerChannel;
            _lifetimeBmp = _lifetimeRange.Max > _lifetimeRange.Min
                ? FitImageRenderer.Render(b.LifetimeNs, b.Intensity, pal, top, _lifetimeRange.Min * ns, _lifetimeRange.Max * ns)
                : FitImageRenderer.Render(b.LifetimeNs, b.Intensity, pal, top);
            _fitBmp = null;
            if (_fit is { } fit)
            {
                bool same = fit.TauNs.GetLength(0) == b.Intensity.GetLength(0) && fit.TauNs.GetLength(1) == b.Intensity.GetLength(1);
                var counts = same ? b.Intensity : null;
                _fitBmp = _fitTauRange.Max > _fitTauRange.Min
                    ? FitImageRenderer.Render(fit.TauNs, counts, pal, same ? top : 1, _fitTauRange.Min, _fitTauRange.Max)
                    : FitImageRenderer.Render(fit.TauNs, counts, pal, same ? top : 1);
            }
        }
        Updated?.Invoke();
    }

    private unsafe WriteableBitmap RenderIntensity(int[,] data, int max, double lo, double hi)
    {
        int rows = data.GetLength(0), cols = data.GetLength(1);
        var pal = _palette is { Length: > 1 } ? _palette : Luts1D.BlackWhiteLab;
        int last = pal.Length - 1;
        // One colour per count value, so the pixel loop is a lookup.
        var lut = new uint[max + 1];
        double span = Math.Max(1e-9, hi - lo);
        double lLo = Math.Log(1 + Math.Max(0, lo)), lSpan = Math.Max(1e-9, Math.Log(1 + Math.Max(0, hi)) - lLo);
        for (int v = 0; v <= max; v++)
        {
            double t = Math.Clamp(_scale == IntensityScale.Log ? (Math.Log(1 + v) - lLo) / lSpan : (v - lo) / span, 0, 1);
            if (_scale == IntensityScale.Sqrt) t = Math.Sqrt(t);
            if (_gamma > 0 && _gamma != 1) t = Math.Pow(t, _gamma);
            lut[v] = pal[Math.Clamp((int)(t * last), 0, last)];
        }
        var bmp = new WriteableBitmap(new PixelSize(cols, rows), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using var fb = bmp.Lock();
        for (int r = 0; r < rows; r++)
        {
            var row = (uint*)(fb.Address + r * fb.RowBytes);
            for (int c = 0; c < cols; c++) row[c] = lut[Math.Clamp(data[r, c], 0, max)];
        }
        return bmp;
    }

    // ── fit ─────────────────────────────────────────────────────────────────

    public void SetFitResult(FitResult? fit)
    {
        _fit = fit;
        double max = 0;
        if (fit is not null) foreach (float t in fit.TauNs) if (t > max) max = t;
        var hist = new long[max > 0 ? HistBins : 0];
        if (max > 0)
            foreach (float t in fit!.TauNs)
                if (t > 0) hist[Math.Clamp((int)Math.Ceiling(t / max * HistBins) - 1, 0, HistBins - 1)]++;
        FitTauHistCounts = hist;
        FitTauMaxNs = max;
        Recolor();
    }

    public PixelDecays BuildPixelDecays(int fitChannels)
    {
        if (_b is not { } b) return null!;
        var fd = b.Frame;
        int n = Domain / Math.Clamp(_binning, 1, Domain), ox = 0, oy = 0;
        var (lo, hi) = _gateWindow.Max > _gateWindow.Min ? _gateWindow : (0, b.Decay.Length);
        double width = hi - lo;
        var hist = new int[n * n * fitChannels];
        for (int i = 0; i < fd.Count; i++)
        {
            int dt = fd.Dt[i];
            if (dt < lo || dt >= hi) continue;
            _orientation.Map(fd.X[i], fd.Y[i], Domain, ref ox, ref oy);
            int cx = ox * n / Domain, cy = oy * n / Domain;
            if ((uint)cx >= (uint)n || (uint)cy >= (uint)n) continue;
            int bin = Math.Min(fitChannels - 1, (int)((dt - lo) / width * fitChannels));
            hist[(cy * n + cx) * fitChannels + bin]++;
        }
        return new PixelDecays(n, n, fitChannels, hist, width * NsPerChannel / fitChannels);
    }
}
