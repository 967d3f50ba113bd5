using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using Dravario.UI.Plot;
using Dravario.UI.PlotInteraction;
using Dravario.UI.Utils;
using VelbeTia.Models;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

/// <summary>
/// A single-curve plot whose horizontal ROI overlay
/// drives the preview gate / intensity-window / lifetime-range filter.
/// </summary>
public partial class RoiPlotViewModel : ViewModelBase
{
    private readonly IPreviewSession _session;
    private readonly RoiKind _kind;
    private readonly XRoiOverlay _roi;
    private bool _sync;            // re-entrancy guard: ROI <-> fields <-> session
    private bool _initialized;
    private string? _initFile;
    private (double, double)? _lastPushed;

    public AvaloniaList<IPlotOverlay> Overlays { get; }
    public string Title { get; }
    public string XAxisLabel { get; }
    public string MinLabel { get; }
    public string MaxLabel { get; }
    /// <summary>Unit of the Min/Max spinners ("" counts, "ns" time).</summary>
    public string Unit { get; }
    public string ValueFormat { get; }
    public double WindowIncrement { get; }
    public bool ShowGateIntensity { get; }
    public NumericField LowField { get; }
    public NumericField HighField { get; }
    public NumericField MinField { get; }
    public NumericField MaxField { get; }
    /// <summary>ns per channel; falls back to 1 while the session reports no calibration.</summary>
    private double NsEff => _session.NsPerChannel > 0 ? _session.NsPerChannel : 1.0;

    public RoiPlotViewModel(IPreviewSession session, RoiKind kind)
    {
        _session = session;
        _kind = kind;
        _logY = kind == RoiKind.Decay;
        (LowPercent, HighPercent) = kind switch
        {
            RoiKind.Intensity => (20, 96),
            RoiKind.Decay => (9, 99),
            _ => (10, 90)
        };
        (Title, XAxisLabel, MinLabel, MaxLabel, Unit, ShowGateIntensity) = kind switch
        {
            RoiKind.Intensity => ("Intensity Contrast", "Number of Photons", "N₀", "N₁", "", false),
            RoiKind.Decay => ("Decay Window", "Δt [ns]", "τ₀", "τₘₐₓ", "ns", true),
            _ => ("Lifetime Contrast", "Lifetime [ns]", "tₘᵢₙ", "tₘₐₓ", "ns", false)
        };

        bool discrete = _kind == RoiKind.Intensity;
        ValueFormat = discrete ? "0" : "0.#";
        WindowIncrement = discrete ? 1.0 : 0.1;
        int fieldDecimals = discrete ? 0 : 2;

        LowField = new NumericField(() => LowPercent, v => LowPercent = v, 1, 0, 0, 100);
        HighField = new NumericField(() => HighPercent, v => HighPercent = v, 1, 0, 0, 100);
        MinField = new NumericField(() => Min, v => Min = v, WindowIncrement, fieldDecimals, 0, double.MaxValue);
        MaxField = new NumericField(() => Max, v => Max = v, WindowIncrement, fieldDecimals, 0, double.MaxValue);

        _roi = new XRoiOverlay("roi", 0, 1) { EdgeColor = "#E0503C", FillColor = "#33E0503C" };
        _roi.X0.Color = _roi.X1.Color = "#E0503C";
        _roi.Changed += _ => OnRoiDragged(commit: false);
        _roi.Committed += _ => OnRoiDragged(commit: true);
        Overlays = new AvaloniaList<IPlotOverlay> { _roi };

        if (_kind == RoiKind.Lifetime)
        {
            _fitRoi = new XRoiOverlay("fitroi", 0, 1) { EdgeColor = "#5BC0EB", FillColor = "#335BC0EB" };
            _fitRoi.X0.Color = _fitRoi.X1.Color = "#5BC0EB";
            _fitRoi.Changed += _ => OnRoiDragged(commit: false);
            // The fit overlay is built here but not added to Overlays; SyncOverlayForMode swaps it
            // in when the session enters fit mode, so only one band is ever shown.
            _fitRoi.Committed += _ => OnRoiDragged(commit: true);
        }

        // Subscribed last so no update can arrive before the overlays and fields exist.
        _session.Updated += OnUpdated;
    }

    [ObservableProperty] private IList<PlotItem> _plotItems = new List<PlotItem>();
    [ObservableProperty] private PlotViewRange _xRange = new(0, 1, yLog: false, minSpan: 1e-11);
    [ObservableProperty] private PlotViewRange _yRange = new(1, 100, yLog: true, minSpan: 1e-11);
    [ObservableProperty] private PanZoomConstraints _zoomConstraintsX = new();

    [ObservableProperty] private bool _logY;
    [ObservableProperty] private double _min;
    [ObservableProperty] private double _max = 1;
    [ObservableProperty] private double _lowPercent;
    [ObservableProperty] private double _highPercent;
    [ObservableProperty] private bool _autoContrast;
    [ObservableProperty] private bool _gateIntensity;

    // ---------------- data ----------------

    private void OnUpdated()
    {
        // Must run before Select and the init check: a mode crossing resets _initialized so the
        // new histogram gets fresh auto bounds on this same update.
        SyncOverlayForMode();
        var (counts, xMax) = Select();
        if (counts == null || counts.Length == 0 || xMax <= 0)
            return;

        // A changed file name drops the remembered window, the last pushed value and the AutoFit
        // span, so nothing from the previous file suppresses the first push or layout.
        if (_initFile != _session.FileName)      // new file: fresh auto-windows
        {
            _initialized = false;
            _initFile = _session.FileName;
            _lastPushed = null;
            _lastXl = double.NaN;
        }

        if (AutoContrast || !_initialized)
        {
            ApplyAutoContrast();
            _initialized = true;
        }
        else if (Max <= Min)                     // degenerate window → whole axis
        {
            SetWindow(0, xMax);
        }
        RebuildPlot(counts, xMax);
    }

    /// <summary>Bin data as a stair line over <c>[0, xMax]</c>.</summary>
    private void RebuildPlot(long[] counts, double xMax)
    {
        int n = counts.Length;
        double dx = xMax / n;
        var points = new List<Point>(n + 1);
        long maxCount = 1;
        for (int i = 0; i < n; i++)
        {
            long c = counts[i];
            if (c > maxCount) maxCount = c;
            points.Add(new Point(i * dx, LogY ? Math.Max(1, c) : c));
        }
        // Closing point at xMax repeats the last count so the final bin draws as a full step; with
        // n bins there are n + 1 points.
        points.Add(new Point(n * dx, LogY ? Math.Max(1, counts[n - 1]) : counts[n - 1]));

        PlotItems = new List<PlotItem>
        {
            new()
            {
                Points = points,
                Color = "#E0503C",
                StrokeWidth = 1.0,
                Style = PlotItemStyle.Line
            }
        };

        // AutoFit: the data span plus margins and the current Min/Max,
        // so the curve AND the band stay visible.
        var span = DataSpan(counts, dx, xMax);
        double dataXl = span.Lo, dataXr = span.Hi;
        // AutoFit only re-lays out when either data edge moves by more than one bin, so small
        // updates leave the user's zoom alone. NaN forces the first layout.
        if (double.IsNaN(_lastXl) || Math.Abs(dataXl - _lastXl) > dx || Math.Abs(dataXr - _lastXr) > dx)
        {
            _lastXl = dataXl;
            _lastXr = dataXr;
            double lo = dataXl;
            double hi = dataXr;
            // The band widens the view only when it overlaps the data; a window wholly outside
            // would otherwise stretch the view over empty axis.
            if (Max > Min && Max > dataXl && Min < dataXr)
            {
                lo = Math.Min(lo, Min);
                hi = Math.Max(hi, Max);
            }
            double contentSpan = Math.Max(dx, hi - lo);
            // Asymmetric margins, 4 % left and 5 % right of the content span, clamped to [0,
            // xMax]. Example: content 2..12 ns gives 1.6..12.5 ns.
            lo = Math.Max(0, lo - 0.04 * contentSpan);
            hi = Math.Min(xMax, hi + 0.05 * contentSpan);
            XRange = hi > lo ? new PlotViewRange(lo, hi, yLog: false, minSpan: 1e-11)
                             : new PlotViewRange(0, xMax, yLog: false, minSpan: 1e-11);
        }
        // zoom-in limit: 1/500 of the full axis
        ZoomConstraintsX = new PanZoomConstraints(0, xMax, minSpan: xMax / 500.0);

        YRange = LogY
            ? new PlotViewRange(1, Math.Max(10, Math.Pow(Math.Max(10, maxCount), 1.1)), yLog: true, minSpan: 1e-11)
            : new PlotViewRange(0, maxCount * 1.1, yLog: false, minSpan: 1e-11);
    }

    /// <summary>[lo, hi] span carrying the data (≥0.5 % of the peak), in display units:
    /// a few isolated counts at the curve's far end don't drag the AutoFit layout.</summary>
    private static (double Lo, double Hi) DataSpan(long[] counts, double perBin, double xMax)
    {
        int n = counts.Length;
        long peak = 0;
        for (int i = 0; i < n; i++)
            if (counts[i] > peak) peak = counts[i];
        if (peak <= 0) return (0, xMax);

        // Example: peak 4000 gives floor 20; the floor never drops below 1, so single counts still
        // count on faint data.
        long floor = Math.Max(1, (long)(peak * 0.005));
        // With 500 bins, 20 low bins in a row close the span; a short dip inside the curve does
        // not.
        int confirm = Math.Max(4, n / 25);   // more than this many consecutive low bins end the span
        int first = -1, last = -1, gap = 0;
        for (int i = 0; i < n; i++)
        {
            if (counts[i] >= floor)
            {
                if (first < 0) first = i;
                last = i;
                gap = 0;
            }
            else if (first >= 0 && ++gap > confirm)
                break;
        }
        // A span of a single bin, or none above the floor, falls back to the whole axis.
        return first < 0 || last <= first
            ? (0, xMax)
            : (first * perBin, (last + 1) * perBin);
    }

    /// <summary>Window = [percentile low, percentile high] of the currently displayed
    /// histogram. Degenerate spans widen by one bin.</summary>
    private void ApplyAutoContrast()
    {
        var (counts, xMax) = Select();
        if (counts == null || counts.Length == 0 || xMax <= 0)
            return;
        double lo = Percentile(counts, LowPercent / 100.0, xMax);
        double hi = Percentile(counts, HighPercent / 100.0, xMax);
        // Equal percentiles, e.g. both in one bin, would give an empty window; one bin width keeps
        // Max > Min.
        if (hi <= lo)
            hi = lo + xMax / counts.Length;
        SetWindow(lo, hi);
    }

    private static double Percentile(long[] counts, double frac, double xMax)
    {
        long total = 0;
        for (int i = 0; i < counts.Length; i++)
            total += counts[i];
        // An all-zero histogram puts this percentile at 0, so both ends equal and
        // ApplyAutoContrast widens to one bin.
        if (total == 0) return 0;

        double target = total * frac;
        double perBin = xMax / counts.Length;
        long cum = 0;
        for (int i = 0; i < counts.Length; i++)
        {
            cum += counts[i];
            if (cum >= target)
                return (i + 0.5) * perBin;   // bin centre
        }
        return xMax;
    }

    // ---------------- sync ----------------

    /// <summary>Selected data histogram in display units + its bin span.</summary>
    private (long[] Counts, double XMax) Select() => _kind switch
    {
        RoiKind.Intensity => (_session.IntensityHistCounts, _session.IntensityMax),
        RoiKind.Decay => (_session.DecayCounts, _session.DecayMaxChannel * NsEff),
        _ => FitActive
            ? (_session.FitTauHistCounts, _session.FitTauMaxNs)
            : (_session.LifetimeHistCounts, _session.LifetimeMaxChannel * NsEff)
    };

    /// <summary>ROI / window → in-range data bounds. Clamping keeps the visual
    /// ROI == numerically active gate (values beyond the data would be no-ops on that side).</summary>
    private (double Lo, double Hi) ClampToData(double lo, double hi)
    {
        double maxDisp = Select().XMax;
        return maxDisp <= 0 ? (Math.Max(0, lo), Math.Max(0, hi))
                            : (Math.Clamp(lo, 0, maxDisp), Math.Clamp(hi, 0, maxDisp));
    }

    private void OnRoiDragged(bool commit)
    {
        // Setting Min and Max below re-enters through OnMinChanged/OnMaxChanged; the flag stops
        // that loop, and drags push only on commit.
        if (_sync) return;
        var roi = ActiveRoi;
        var (lo, hi) = ClampToData(Math.Min(roi.X0.X, roi.X1.X), Math.Max(roi.X0.X, roi.X1.X));
        // Writing the clamped values back to the handles keeps the band on the data even when
        // dragged past the axis end.
        _sync = true;
        Min = lo;
        Max = hi;
        roi.X0.X = lo;
        roi.X1.X = hi;
        _sync = false;
        if (commit)
            PushToSession();
    }

    private void OnWindowEdited()
    {
        if (_sync) return;
        var roi = ActiveRoi;
        // Clamping can change Min or Max, which raises OnMinChanged again; _sync makes that nested
        // call return early.
        var (lo, hi) = ClampToData(Min, Max);
        _sync = true;
        Min = lo;
        Max = hi;
        roi.X0.X = lo;
        roi.X1.X = hi;
        _sync = false;
        PushToSession();
    }

    private void SetWindow(double lo, double hi)
    {
        (lo, hi) = ClampToData(lo, hi);
        var roi = ActiveRoi;
        _sync = true;
        Min = lo;
        Max = hi;
        roi.X0.X = lo;
        roi.X1.X = hi;
        _sync = false;
        PushToSession();
    }

    private void PushToSession()
    {
        // Ordered again because the spinners can set Min above Max.
        double lo = Math.Min(Min, Max);
        double hi = Math.Max(Min, Max);

        // In fit mode this plot edits the fit τ-axis window — instead of the
        // gate / lifetime window below (exactly one push per change).
        if (FitActive)
        {
            (double TauLo, double TauHi) window = (lo, hi);
            // Fit windows stay in ns, unlike the channel conversion below; _lastPushed holds
            // whichever unit was last sent, and every mode switch clears it.
            if (window == _lastPushed) return;
            _lastPushed = window;
            _session.FitTauRange = window;
            return;
        }

        // Decay and lifetime windows go to the session in channels: convert from ns.
        (double Lo, double Hi) pushed = _kind switch
        {
            RoiKind.Intensity => (lo, hi),
            _ => (lo / NsEff, hi / NsEff)
        };
        // Equal to the last push means no session write, so repeated sets from refreshes don't
        // retrigger session work.
        if (pushed == _lastPushed) return;
        _lastPushed = pushed;

        switch (_kind)
        {
            case RoiKind.Intensity:
                _session.IntensityWindow = pushed;
                break;
            case RoiKind.Decay:
                _session.Gate = pushed;
                break;
            case RoiKind.Lifetime:
                _session.LifetimeRange = pushed;
                break;
        }
    }

    // ---------------- property reactions ----------------

    partial void OnLogYChanged(bool value)
    {
        // the curve is redrawn with the new log mode immediately
        var (counts, xMax) = Select();
        if (counts != null && counts.Length > 0 && xMax > 0)
            RebuildPlot(counts, xMax);
    }

    partial void OnMinChanged(double value)
    {
        // Null-conditional because the generated setter can run while fields are still unassigned
        // in the constructor.
        MinField?.Refresh();
        OnWindowEdited();
    }

    partial void OnMaxChanged(double value)
    {
        MaxField?.Refresh();
        OnWindowEdited();
    }

    partial void OnLowPercentChanged(double value)
    {
        LowField?.Refresh();
        // Changing a percentile with auto contrast off keeps the current window; it takes effect
        // on the next enable or new file.
        if (AutoContrast)
            ApplyAutoContrast();
    }

    partial void OnHighPercentChanged(double value)
    {
        HighField?.Refresh();
        if (AutoContrast)
            ApplyAutoContrast();
    }

    partial void OnAutoContrastChanged(bool value)
    {
        if (value)
            ApplyAutoContrast();         // only on (re)set
    }

    partial void OnGateIntensityChanged(bool value)
    {
        _session.GateIntensity = value;
    }
    // ---------------- fit τ-axis window ----------------

    private readonly XRoiOverlay? _fitRoi;
    /// <summary>
    /// Reset to NaN on file or mode change so the next RebuildPlot always re-lays out.
    /// </summary>
    private double _lastXl = double.NaN, _lastXr;   // AutoFit memory across fit-range switches
    private bool _fitShown;

    /// <summary>True while this is the lifetime plot and the session shows the fit
    /// DisplayMode — it then edits the fit τ-axis window.</summary>
    private bool FitActive => _kind == RoiKind.Lifetime && _session.DisplayMode == DisplayMode.Fit;

    /// <summary>ROI the existing machinery (drag, field sync, session push) operates on.</summary>
    private XRoiOverlay ActiveRoi => FitActive && _fitRoi != null ? _fitRoi : _roi;

    /// <summary>Swaps the overlay between the regular ROI and the fit-range ROI on mode crossings,
    /// re-inits the bounds from the new histogram and refreshes the view.</summary>
    private void SyncOverlayForMode()
    {
        if (_fitRoi == null) return;
        bool active = FitActive;
        if (active == _fitShown) return;
        _fitShown = active;
        if (active)
        {
            Overlays.Remove(_roi);
            // Contains checks guard against a double add if the collection was already in that
            // state.
            if (!Overlays.Contains(_fitRoi)) Overlays.Add(_fitRoi);
        }
        else
        {
            Overlays.Remove(_fitRoi);
            if (!Overlays.Contains(_roi)) Overlays.Add(_roi);
        }
        // Window, last push and AutoFit memory all restart, since the fit axis and channel axis
        // have different units and ranges.
        _initialized = false;        // fresh bounds + AutoFit on the new histogram
        _lastPushed = null;
        _lastXl = double.NaN;
    }
}
