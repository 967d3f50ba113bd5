using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelbeTia.Models;

namespace VelbeTia.Services
{
    /// <summary>Default fit backend: per-pixel Tail fit over the cached current-frame gather.
    /// Owns a byte-bounded LRU result cache keyed on the gather key + fit params. Cache lives
    /// for the service's (per-session) lifetime.</summary>
    public sealed class FitService : IFitService
    {
        private readonly IPreviewSession _session;
        /// <summary>
        /// The byte budget is 256 MiB.
        /// </summary>
        private readonly FitCache _cache = new(256L << 20);
        private int _lastComponents = 1, _lastIterations = 200;
        private string? _shownKey;
        private int _batchBinning = -1;       // binning of the cached batch; -1 = none
        private string? _batchFile;            // file the cached batch was fitted on
        private long _batchDuration = -1;      // duration of the cached batch
        private bool _staleRaised;
        public const int FitChannels = 256;

        public int CachedCount => _cache.Count;
        public event Action? CacheChanged;
        public event Action<int>? CacheStale;
        /// <summary>Record that the current cache holds a batch fitted with the present session
        /// state (binning/file/duration), re-arming the change watch.</summary>
        private void ArmStaleness()
        {
            _batchBinning = _session.Binning;
            _batchFile = _session.FileName;
            _batchDuration = _session.Duration.Ticks;
            _staleRaised = false;
        }

        public FitService(IPreviewSession session)
        {
            _session = session;
            _session.Updated += OnSessionUpdated;
        }

        private string CurrentKey(int components, int iterations) =>
            FitCache.Key(_session.FileName ?? "", _session.Offset.Ticks, _session.Duration.Ticks,
                         _session.Binning, components, iterations);

        public async Task<FitResult?> FitCurrentFrameAsync(
            int components, int iterations,
            IProgress<double>? progress = null, CancellationToken ct = default)
        {
            _lastComponents = components; _lastIterations = iterations;
            var key = CurrentKey(components, iterations);
            // A cache hit reports completion at once and skips the gather and the fit entirely.
            if (_cache.TryGet(key, out var hit))
            {
                progress?.Report(1.0);
                return hit;
            }
            var pd = _session.BuildPixelDecays(FitChannels);
            if (pd is null) return null;
            var result = await Task.Run(() => FitCore.Run(pd, components, iterations, progress, ct), ct);
            _cache.Store(key, result);
            // Staleness is re-armed only after a real fit, so a cache hit doesn't reset the change
            // watch.
            ArmStaleness();
            CacheChanged?.Invoke();
            return result;
        }

        public async Task FitAllFramesAsync(
            IReadOnlyList<Frame> frames, int components, int iterations,
            IProgress<double>? progress = null, CancellationToken ct = default)
        {
            if (frames.Count == 0) return;
            _lastComponents = components; _lastIterations = iterations;
            // This is armed before the loop, its flag held raised until the view is restored, so
            // session updates fired by the per-frame renders don't raise staleness while the batch
            // runs.
            ArmStaleness();   // a fresh batch supersedes any change-staleness
            _staleRaised = true;
            var savedOffset = _session.Offset;
            var savedDuration = _session.Duration;
            try
            {
                for (int i = 0; i < frames.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var f = frames[i];
                    var off = TimeSpan.FromMilliseconds(f.StartMs);
                    var dur = TimeSpan.FromMilliseconds(f.DurationMs);
                    // Each key is built from the frame's own range, not from the session's current
                    // one, so it matches CurrentKey once the view is moved to that frame.
                    var key = FitCache.Key(_session.FileName ?? "", off.Ticks, dur.Ticks,
                                           _session.Binning, components, iterations);
                    if (!_cache.TryGet(key, out _))
                    {
                        // BuildPixelDecays gathers from the session's current frame, so the
                        // session has to be moved to this frame first.
                        await _session.RenderFrameAsync(off, dur, ct);
                        var pd = _session.BuildPixelDecays(FitChannels);
                        if (pd is not null)
                        {
                            var result = await Task.Run(() => FitCore.Run(pd, components, iterations, null, ct), ct);
                            _cache.Store(key, result);
                            CacheChanged?.Invoke();
                        }
                    }
                    progress?.Report((i + 1.0) / frames.Count);
                }
            }
            finally
            {
                // Restore the render framing and drawn image; never cancel the restore itself.
                await _session.RenderFrameAsync(savedOffset, savedDuration, CancellationToken.None);
                _staleRaised = false;
            }
        }

        public FitResult? CachedForCurrent(int components, int iterations) =>
            _cache.TryGet(CurrentKey(components, iterations), out var r) ? r : null;

        public void ClearCache()
        {
            _cache.Clear();
            // Clearing also disarms staleness, so updates after a clear raise nothing until the
            // next fit.
            _batchBinning = -1; _batchFile = null; _staleRaised = false;
            _shownKey = null;
            CacheChanged?.Invoke();
        }

        private void OnSessionUpdated()
        {
            // Staleness: the cached batch still holds and controls work, but its data no longer
            // matches the source (binning, file or duration changed). Notify once per change
            // episode (re-armed by the next fit or explicit clear).
            if (_batchBinning >= 0 && !_staleRaised && _cache.Count > 0 &&
                (_session.Binning != _batchBinning || _session.FileName != _batchFile
                 || _session.Duration.Ticks != _batchDuration))
            {
                _staleRaised = true;
                CacheStale?.Invoke(_cache.Count);
            }
            if (_session.DisplayMode != DisplayMode.Fit)
            {
                // Reset the "have we shown this" marker so re-entering re-applies. The cached
                // result stays put: fitting a result must be invisible until Fit is selected.
                _shownKey = null;
                return;
            }
            // The parameters come from the last fit request, because session updates carry none of
            // their own.
            var key = CurrentKey(_lastComponents, _lastIterations);
            if (_cache.TryGet(key, out var hit))
            {
                // Pushing the result only when the key changes avoids re-setting the same result
                // on every session update.
                if (key != _shownKey)    // re-read/re-bin/new params → refresh; same key → keep
                {
                    _shownKey = key;
                    _session.SetFitResult(hit);
                }
            }
            else if (_shownKey is not null)
            {
                // The view is cleared only if something was shown; if not, there is nothing to
                // remove.
                _shownKey = null;
                _session.SetFitResult(null);  // key changed (re-gather/re-bin) → stale; be empty
            }
        }
    }
}
