/*
 * Drives a time-window preview of a loaded file. It splits the file length into frames, either
 * uniform frames separated by a buffer or frames parsed from an explicit spec, and plots the
 * session's count rate as a line. It keeps the X-range overlay, the numeric fields and the
 * session's offset and duration in step with each other. Property change handlers, overlay drag
 * events and the playback timer write to other observable properties. The shared _sync flag marks
 * those internal writes so the handlers return early instead of recursing. Session updates rebuild
 * the plot and, in uniform mode, the frame list whenever the file length changes.
 */
using System;
using System.Collections.Generic;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravario.UI.Plot;
using Dravario.UI.PlotInteraction;
using Dravario.UI.Utils;
using VelbeTia.Models;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

public partial class TimelineViewModel : ViewModelBase
{
    private readonly IPreviewSession _session;
    private readonly IFrameManager _frames;

    public TimelineViewModel(IPreviewSession session, IFrameManager frames)
    {
        _session = session; _frames = frames;

        // Each field reads and writes its property through the lambdas; the frame setter rounds,
        // so 2.6 becomes index 3.
        FrameField = new NumericField(() => FrameIndex, v => FrameIndex = (int)Math.Round(v), 1, 0, 1, double.MaxValue);
        DurationField = new NumericField(() => FrameDurationMs, v => FrameDurationMs = v, 1000, 0, 1, double.MaxValue);
        OffsetField = new NumericField(() => FrameOffsetMs, v => FrameOffsetMs = v, 1000, 0, 0, double.MaxValue);
        BufferField = new NumericField(() => BufferMs, v => BufferMs = v, 500, 0, 0, double.MaxValue);
        SpeedField = new NumericField(() => Fps, v => Fps = v, 1, 1, 0.5, 60);

        // Frame ROI overlay (X-only).
        _frame = new XRoiOverlay("frame", 0, FrameDurationMs / 1000.0)
        {
            EdgeColor = "#5BC0EB",
            FillColor = "#335BC0EB"
        };
        _frame.X0.Color = _frame.X1.Color = "#5BC0EB";
        // Changed updates only the properties; Committed also pushes the window to the session and
        // prefetches nearby frames.
        _frame.Changed += _ => OnRoiDragged(false);
        _frame.Committed += _ => OnRoiDragged(true);
        Overlays = new AvaloniaList<IPlotOverlay> { _frame };

        // The initial RebuildFrames uses the session's current length, and PushToSession sends
        // offset 0 and the default 30000 ms duration.
        _session.Updated += OnUpdated;
        RebuildFrames();
        PushToSession();
    }

    public AvaloniaList<IPlotOverlay> Overlays { get; }

    /// <summary>
    /// Negative seconds show as "0:00"; 65 s gives "1:05" and 3725 s gives "1:02:05".
    /// </summary>
    public Func<double, string> TimeAxisFormatter { get; } =
        (double s) =>
        {
            var t = TimeSpan.FromSeconds(Math.Max(0, s));
            return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
        };

    // ---------------- Observable state ----------------
    [ObservableProperty] private double _frameDurationMs = 30_000;
    [ObservableProperty] private double _frameOffsetMs;
    [ObservableProperty] private double _bufferMs;
    [ObservableProperty] private int _frameCount = 1;
    /// <summary>
    /// The frame index is 1-based and is clamped to 1..FrameCount.
    /// </summary>
    [ObservableProperty] private int _frameIndex = 1;
    [ObservableProperty] private bool _useExplicit;
    [ObservableProperty] private string _explicitSpec = "";
    [ObservableProperty] private bool _isPlaying;
    [ObservableProperty] private double _fps = 5.0;
    [ObservableProperty] private bool _loop = true;

    public NumericField FrameField { get; }
    public NumericField DurationField { get; }
    public NumericField OffsetField { get; }
    public NumericField BufferField { get; }
    public NumericField SpeedField { get; }

    [ObservableProperty] private IList<PlotItem> _plotItems = new List<PlotItem>();
    [ObservableProperty] private PlotViewRange _xRange = new(0, 1, false, 1e-11);
    [ObservableProperty] private PlotViewRange _yRange = new(0, 1, false, 1e-11);
    [ObservableProperty] private PanZoomConstraints _zoomConstraintsX = new();

    /// <summary>
    /// Starting at -1 makes the first comparison against a real length always count as a change.
    /// </summary>
    private double _lastXMax = -1, _lastTotalMs = -1;
    private IReadOnlyList<Frame> _frameList = new List<Frame>();
    /// <summary>
    /// Set around internal property writes so the change handlers and OnRoiDragged skip their side
    /// effects.
    /// </summary>
    private bool _sync;
    private DispatcherTimer? _timer;
    private readonly XRoiOverlay _frame;

    // ---------------- Frame computation ----------------
    private void RebuildFrames()
    {
        double total = _session.FileDuration.TotalMilliseconds;
        // Uniform frames use a duration of at least 1 ms and a buffer of at least 0.
        _frameList = UseExplicit
            ? _frames.ParseExplicit(ExplicitSpec)
            : _frames.BuildUniform(total, Math.Max(1, FrameDurationMs), Math.Max(0, BufferMs));
        _sync = true;
        // An empty frame list still reports one frame; setting the index under _sync stops
        // OnFrameIndexChanged from applying a frame here.
        FrameCount = Math.Max(1, _frameList.Count);
        FrameIndex = Math.Clamp(FrameIndex, 1, FrameCount);
        _sync = false;
    }

    private void ApplyFrame(int index1)
    {
        // With no frames, nothing changes and nothing is sent to the session.
        if (_frameList.Count == 0) return;
        int idx = Math.Clamp(index1, 1, _frameList.Count) - 1;
        var f = _frameList[idx];
        _sync = true;
        FrameOffsetMs = f.StartMs;
        // Uniform mode keeps the user's duration, while explicit frames carry their own.
        if (UseExplicit) FrameDurationMs = f.DurationMs;
        FrameIndex = idx + 1;
        _sync = false;
        SyncRoiFromFrame();
        PushToSession();
        _frames.Prefetch(_frameList, idx, 2);
    }

    // ---------------- Session updates ----------------
    private void OnUpdated()
    {
        var rate = _session.CountRate;
        double totalSec = _session.FileDuration.TotalSeconds;
        // The plot is skipped when there are no rate bins or the file has no length.
        if (rate is { Length: > 0 } && totalSec > 0) RebuildPlot(rate, totalSec);

        double total = _session.FileDuration.TotalMilliseconds;
        // Explicit frames do not depend on the file length, so only uniform mode rebuilds when the
        // length changes.
        if (!UseExplicit && Math.Abs(total - _lastTotalMs) > 1e-6)
        {
            _lastTotalMs = total;
            RebuildFrames();
        }
    }

    private void RebuildPlot(long[] rate, double totalSec)
    {
        int n = rate.Length;
        // Each point sits at its bin centre: 600 s in 300 bins gives bw = 2 and x = 1, 3, 5 and so
        // on.
        double bw = totalSec / n;
        var points = new List<Point>(n);
        // Starting at 1 keeps the Y range at 0..1.05 when every bin is zero.
        long max = 1;
        for (int i = 0; i < n; i++)
        {
            if (rate[i] > max) max = rate[i];
            points.Add(new Point((i + 0.5) * bw, rate[i]));
        }

        PlotItems = new List<PlotItem>
        {
            new() { Points = points, Color = "#E0503C", StrokeWidth = 1.0, Style = PlotItemStyle.Line }
        };

        if (Math.Abs(totalSec - _lastXMax) > 1e-9) // reset view only on new file/length
        {
            XRange = new PlotViewRange(0, totalSec, false, 1e-11);
            _lastXMax = totalSec;
        }
        // The minimum X span is totalSec/500 but at least 1, so 1000 s gives 2.
        ZoomConstraintsX = new PanZoomConstraints(0, totalSec, Math.Max(1, totalSec / 500.0));
        // Leaves 5% headroom above the tallest bin.
        YRange = new PlotViewRange(0, max * 1.05, false, 1e-11);
        SyncRoiFromFrame();
    }

    // ---------------- ROI <-> fields ----------------
    private void SyncRoiFromFrame()
    {
        // Any Changed event raised by moving the handles is then ignored by OnRoiDragged.
        _sync = true;
        _frame.X0.X = FrameOffsetMs / 1000.0;
        _frame.X1.X = (FrameOffsetMs + FrameDurationMs) / 1000.0;
        _sync = false;
    }

    private void OnRoiDragged(bool commit)
    {
        if (_sync) return;
        // The handles may cross, so they are ordered first: X0 = 5 and X1 = 2 give an offset of
        // 2000 ms and a duration of 3000 ms.
        double x0 = Math.Max(0, Math.Min(_frame.X0.X, _frame.X1.X));
        double x1 = Math.Max(_frame.X0.X, _frame.X1.X);
        _sync = true;
        FrameOffsetMs = x0 * 1000.0;
        FrameDurationMs = Math.Max(1, (x1 - x0) * 1000.0);
        _sync = false;
        RecomputeIndexFromOffset();
        if (commit) { PushToSession(); PrefetchAround(); }
    }

    // ---------------- Playback ----------------
    [RelayCommand]
    private void PlayPause() { if (IsPlaying) StopPlayback(); else StartPlayback(); }

    [RelayCommand]
    private void NextFrame() => StepTo(FrameIndex + 1);

    [RelayCommand]
    private void PrevFrame() => StepTo(FrameIndex - 1);

    private void StartPlayback()
    {
        // Playback does not start when there is only one frame.
        if (FrameCount <= 1) return;
        _timer ??= new DispatcherTimer();
        // Fps is floored at 0.1, so the interval is at most 10 s; 5 fps gives 200 ms.
        _timer.Interval = TimeSpan.FromSeconds(1.0 / Math.Max(0.1, Fps));
        // Removing the handler first stops repeated starts from attaching it twice.
        _timer.Tick -= OnTick;
        _timer.Tick += OnTick;
        _timer.Start();
        IsPlaying = true;
    }

    private void StopPlayback() { _timer?.Stop(); IsPlaying = false; }

    private void OnTick(object? sender, EventArgs e)
    {
        // While the session is busy the tick is dropped and the frame stays put.
        if (_session.IsBusy) return; // skip-on-busy
        int next = FrameIndex + 1;
        if (next > FrameCount)
        {
            if (Loop) next = 1; else { StopPlayback(); return; }
        }
        StepTo(next);
    }

    /// <summary>
    /// Setting FrameIndex triggers OnFrameIndexChanged, which applies the frame.
    /// </summary>
    private void StepTo(int index1) => FrameIndex = Math.Clamp(index1, 1, Math.Max(1, FrameCount));

    partial void OnFrameDurationMsChanged(double value)
    {
        // Fields refresh even for internal writes, before the _sync check.
        DurationField?.Refresh();
        if (_sync) return;
        RebuildFrames();
        ApplyFrame(FrameIndex);
    }

    partial void OnFrameOffsetMsChanged(double value)
    {
        OffsetField?.Refresh();
        if (_sync) return;
        SyncRoiFromFrame();
        RecomputeIndexFromOffset();
        PushToSession();
        PrefetchAround();
    }

    partial void OnBufferMsChanged(double value)
    {
        BufferField?.Refresh();
        if (_sync) return;
        RebuildFrames();
        ApplyFrame(FrameIndex);
    }

    partial void OnFrameIndexChanged(int value)
    {
        FrameField?.Refresh();
        if (_sync) return;
        ApplyFrame(value);
    }

    /// <summary>
    /// Switching modes always jumps to the first frame.
    /// </summary>
    partial void OnUseExplicitChanged(bool value)
    {
        if (_sync) return;
        RebuildFrames();
        ApplyFrame(1);
    }

    partial void OnExplicitSpecChanged(string value)
    {
        // Spec edits are ignored while uniform mode is active.
        if (_sync || !UseExplicit) return;
        RebuildFrames();
        ApplyFrame(FrameIndex);
    }

    partial void OnFpsChanged(double value)
    {
        SpeedField?.Refresh();
        // A running timer picks up the new rate immediately.
        if (_timer != null) _timer.Interval = TimeSpan.FromSeconds(1.0 / Math.Max(0.1, value));
    }

    private void RecomputeIndexFromOffset()
    {
        _sync = true;
        // With a duration of 30000 ms, a buffer of 5000 ms and an offset of 70000 ms, the step is
        // 35000 ms and idx = floor(2) + 1 = 3.
        double step = Math.Max(1, FrameDurationMs + Math.Max(0, BufferMs));
        int idx = (int)Math.Floor(FrameOffsetMs / step) + 1;
        FrameIndex = Math.Clamp(idx, 1, Math.Max(1, FrameCount));
        _sync = false;
    }

    private void PrefetchAround() => _frames.Prefetch(_frameList, FrameIndex - 1, 2);

    private void PushToSession()
    {
        // The session never gets a negative offset or a duration below 1 ms.
        _session.Offset = TimeSpan.FromMilliseconds(Math.Max(0, FrameOffsetMs));
        _session.Duration = TimeSpan.FromMilliseconds(Math.Max(1, FrameDurationMs));
    }
}
