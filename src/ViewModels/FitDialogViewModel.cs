/*
 * Fit dialog state that runs per-pixel exponential-tail fits through IFitService, either on the
 * current frame or on every frame of the current binning, then hands the result to the preview
 * session and switches the main view to fit display. Both fit commands share one cancellation
 * source and the IsBusy flag, and CanExport is derived from IsBusy and HasResult. The last
 * successful result is kept so it can be exported as a single-page 32-bit float τ-map TIFF. The
 * cached-frame count mirrors the service through its CacheChanged event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dravario.Tiff;
using VelbeTia.Models;
using VelbeTia.Services;

namespace VelbeTia.ViewModels
{
    /// <summary>Per-pixel tail-EM fit controls + progress + the τ-map TIFF export.</summary>
    public partial class FitDialogViewModel : ViewModelBase
    {
        private readonly IFitService _fit;
        private readonly IPreviewSession _session;
        private readonly IFileDialogService _dialog;
        private readonly IFrameManager _frames;
        private FitResult? _result;
        /// <summary>
        /// Source for the fit now running; Cancel signals it, and each fit command sets it back to
        /// null when it finishes.
        /// </summary>
        private CancellationTokenSource? _cts;

        /// <summary>
        /// CanExport is computed, so changes to IsBusy or HasResult must also raise its change
        /// notification for bound controls.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanExport))] private bool _isBusy;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CanExport))] private bool _hasResult;
        [ObservableProperty] private double _progress;
        [ObservableProperty] private int _cachedCount;

        /// <summary>Exp components of the tail model (sidebar spinbox, 1–4).</summary>
        [ObservableProperty] private int _components = 1;
        /// <summary>Max EM iterations per frame (sidebar spinbox).</summary>
        [ObservableProperty] private int _iterations = 200;
        [ObservableProperty] private string _status = "Per-pixel tail-EM fit (binds the C++ ExpTailEMSolver).";

        public FitDialogViewModel(IFitService fit, IPreviewSession session, IFileDialogService dialog,
                                  IFrameManager frames)
        {
            _fit      = fit;
            _session  = session;
            _dialog   = dialog;
            _frames   = frames;
            // Keeps CachedCount following the service whenever its cache changes.
            _fit.CacheChanged += () => CachedCount = _fit.CachedCount;
            // Seeds the initial count through the backing field, which raises no change
            // notification.
            _cachedCount = _fit.CachedCount;

            // Values typed or dragged on the label are rounded to whole numbers and limited to
            // 1–4, so 2.6 becomes 3.
            ComponentsField = new NumericField(() => Components, v => Components = (int)Math.Round(v),
                defaultValue: 1, decimals: 0, min: 1, max: 4);
            // Same rounding for iterations, limited to 10–5000.
            IterationsField = new NumericField(() => Iterations, v => Iterations = (int)Math.Round(v),
                defaultValue: 50, decimals: 0, min: 10, max: 5000);
        }

        /// <summary>Draggable / typeable labels driving the Components / Iterations spinboxes.</summary>
        public NumericField ComponentsField { get; }
        public NumericField IterationsField { get; }
        public bool CanExport => HasResult && !IsBusy;
        /// <summary>
        /// Clamped again before it reaches the service, so a Components of 7 is sent as 4.
        /// </summary>
        private int Comp => Math.Clamp(Components, 1, 4);
        /// <summary>
        /// At least one iteration is sent, even if Iterations is zero or negative.
        /// </summary>
        private int Iters => Math.Max(1, Iterations);
        /// <summary>
        /// Refreshes the label text whenever the property changes, including changes made outside
        /// the label.
        /// </summary>
        partial void OnComponentsChanged(int value) => ComponentsField?.Refresh();
        partial void OnIterationsChanged(int value) => IterationsField?.Refresh();

        /// <summary>Fit the CURRENT frame and show it in the main view (the fast, responsive path).</summary>
        [RelayCommand]
        private async Task Run()
        {
            _cts = new CancellationTokenSource();
            IsBusy = true; Progress = 0;
            Status = "Fitting current frame…";
            try
            {
                var result = await _fit.FitCurrentFrameAsync(Comp, Iters,
                    new Progress<double>(v => Progress = v), _cts.Token);
                // A null result leaves the previous _result and HasResult untouched.
                if (result == null) { Status = "Nothing to fit — open a file (and try a coarser binning)."; return; }
                _result   = result;
                HasResult = true;
                // Hands the result to the session and switches the main view to show it.
                _session.SetFitResult(result);
                _session.DisplayMode = DisplayMode.Fit;
                Status = $"τ median = {result.MedianTauNs:0.##} ns  ({result.Width}×{result.Height} px) — shown in the main view.";
            }
            catch (OperationCanceledException) { Status = "Cancelled."; }
            catch (Exception ex)               { Status = "Fit failed: " + ex.Message; }
            finally { IsBusy = false; _cts = null; }
        }

        /// <summary>Fit EVERY frame of the current binning (cached); view them by stepping frames.</summary>
        [RelayCommand]
        private async Task FitAll()
        {
            _cts = new CancellationTokenSource();
            IsBusy = true; Progress = 0;
            // Frame length has a floor of 1 ms, so a zero duration is never passed to
            // BuildUniform.
            var frames = _frames.BuildUniform(_session.FileDuration.TotalMilliseconds,
                                              Math.Max(1, _session.Duration.TotalMilliseconds), 0);
            // This exit comes before the try/finally, so it has to reset IsBusy and _cts itself.
            if (frames.Count == 0) { Status = "Open a file first."; IsBusy = false; _cts = null; return; }
            Status = $"Fitting {frames.Count} frames…";
            try
            {
                await _fit.FitAllFramesAsync(frames, Comp, Iters,
                    new Progress<double>(v => Progress = v), _cts.Token);
                // Show Fit view + load the current frame's result; step frames to view the rest.
                _session.DisplayMode = DisplayMode.Fit;
                // Looks up the cached result for the current frame with the same component and
                // iteration settings; when it is null, the previous result stays.
                var cur = _fit.CachedForCurrent(Comp, Iters);
                if (cur != null) { _result = cur; HasResult = true; _session.SetFitResult(cur); }
                Status = $"Fitted {frames.Count} frames; {_fit.CachedCount} cached. Step through frames to view (instant).";
            }
            catch (OperationCanceledException) { Status = $"Cancelled — {_fit.CachedCount} frames cached so far."; }
            catch (Exception ex)               { Status = "Fit-all failed: " + ex.Message; }
            finally { IsBusy = false; _cts = null; }
        }

        /// <summary>
        /// Does nothing when no fit is running.
        /// </summary>
        [RelayCommand] private void Cancel() => _cts?.Cancel();
        [RelayCommand] private void DiscardCache() { _fit.ClearCache(); Status = "Cleared the fit cache."; }

        /// <summary>Write the 32-bit τ map (ns) as a single-page TIFF.</summary>
        [RelayCommand]
        private async Task ExportTau()
        {
            // Copied into a local so that a fit finishing while the save dialog is open does not
            // change what is exported.
            var r = _result;
            if (r == null) { Status = "Run a fit first."; return; }
            string? path = await _dialog.SaveExportFileAsync("fit-tau-ns.tif");
            // Returns without changing Status when no path comes back.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // Copying and writing run on the thread pool, which keeps the UI responsive.
                await Task.Run(() =>
                {
                    // TauNs is indexed [row, column], so dimension 0 is the height.
                    int h = r.TauNs.GetLength(0), w = r.TauNs.GetLength(1);
                    var tau = new float[w * h];
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            tau[y * w + x] = r.TauNs[y, x];
                    // The using declaration disposes the writer when the lambda ends, after the
                    // page has been added.
                    using var wr = new TiffWriter(path, "VelbeTia fit");
                    wr.AddPageFloat32(w, h, tau, "fit tau (ns)");
                });
                Status = "Exported → " + path;
            }
            catch (Exception ex) { Status = "Export failed: " + ex.Message; }
        }
    }
}
