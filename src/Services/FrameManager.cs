/*
 * Divides a recording's time span into frames and starts background loading of the frames just
 * after the current one. `FrameMath` builds frames either as a uniform sequence or from a typed
 * list of time specs. `FrameManager` passes those calls through and asks the session to prefetch
 * frames. Each `Prefetch` call cancels the previous batch before starting a new one, so at most
 * one batch's token is live.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using VelbeTia.Models;

namespace VelbeTia.Services
{
    /// <summary>Production framing: delegates to <see cref="FrameMath"/> and wires prefetch to
    /// the session's <c>PrefetchFrameAsync</c>.</summary>
    public sealed class FrameManager : IFrameManager
    {
        private readonly IPreviewSession _session;
        /// <summary>
        /// Token shared by the prefetch requests of the latest batch; null when no batch is
        /// pending.
        /// </summary>
        private CancellationTokenSource? _prefetchCts;

        public FrameManager(IPreviewSession session)
        {
            _session = session;
        }

        public IReadOnlyList<Frame> BuildUniform(double totalMs, double frameMs, double bufferMs)
            => FrameMath.BuildUniform(totalMs, frameMs, bufferMs);

        public IReadOnlyList<Frame> ParseExplicit(string spec)
            => FrameMath.ParseExplicit(spec);

        public void Prefetch(IReadOnlyList<Frame> frames, int currentIndex, int ahead = 2)
        {
            // Cancelling first stops the previous position's prefetches, so they don't compete
            // with the new ones.
            CancelPrefetch();
            if (frames.Count == 0 || ahead <= 0) return;
            var cts = _prefetchCts = new CancellationTokenSource();
            for (int k = 1; k <= ahead; k++)
            {
                // With currentIndex 3 and ahead 2, this requests frames 4 and 5, and it skips any
                // index past the end of the list.
                int idx = currentIndex + k;
                if (idx < 0 || idx >= frames.Count) continue;
                var f = frames[idx];
                // The returned task is not awaited, so Prefetch returns immediately;
                // `CancelPrefetch` stops the work through the shared token.
                _session.PrefetchFrameAsync(
                    TimeSpan.FromMilliseconds(f.StartMs),
                    TimeSpan.FromMilliseconds(f.DurationMs),
                    cts.Token);
            }
        }

        public void CancelPrefetch()
        {
            _prefetchCts?.Cancel();
            _prefetchCts = null;
        }
    }

    /// <summary>Pure framing math, unit-testable without UI.</summary>
    public static class FrameMath
    {
        /// <summary>Uniform frames of <paramref name="frameMs"/> covering
        /// <paramref name="totalMs"/>; new frames start every frameMs + buffer.
        /// The last frame is truncated to the totalMs.</summary>
        public static IReadOnlyList<Frame> BuildUniform(double totalMs, double frameMs, double bufferMs)
        {
            var list = new List<Frame>();
            if (totalMs <= 0 || frameMs <= 0) return list;
            // A negative buffer counts as zero, so frames never overlap. For example, total 1000,
            // frame 300 and buffer 100 give step 400 and frames at 0 (300), 400 (300) and 800
            // (200).
            double step = frameMs + Math.Max(0.0, bufferMs);
            int index = 1;
            // The small tolerance stops a near-zero sliver frame when repeated additions leave t
            // just below totalMs.
            for (double t = 0; t < totalMs - 1e-6; )
            {
                double dur = Math.Min(frameMs, totalMs - t);
                if (dur <= 0) break;
                list.Add(new Frame(t, dur, "Frame " + index));
                t += step; index++;
            }
            return list;
        }

        /// <summary>Explicit spec: 'start+duration', 'start:duration', or a time range
        /// 'start-end', separated by comma, semicolon or newline. Labels are auto-numbered in
        /// parse order. Degenerate (duration ≤ 0, negative start) or malformed tokens dropped.</summary>
        public static IReadOnlyList<Frame> ParseExplicit(string spec)
        {
            var list = new List<Frame>();
            if (string.IsNullOrWhiteSpace(spec)) return list;
            // Empty tokens are removed and the rest are trimmed, so "0+5, ,10+5" yields two
            // tokens.
            var tokens = spec.Split(new[] { '\n', '\r', ',', ';' },
                                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            int index = 1;
            foreach (var tok in tokens)
            {
                // Rejected tokens don't use up a number, so labels stay consecutive.
                if (TryParse(tok, index, out var f))
                {
                    list.Add(f);
                    index++;
                }
            }
            return list;
        }

        private static bool TryParse(string tok, int index, out Frame f)
        {
            f = default!;
            // Separator: the first non-leading '+', '-' or ':', splitting start from the rest.
            for (int i = 1; i < tok.Length; i++)
            {
                // Starting the scan at index 1 lets a leading sign belong to the start value;
                // "-5+3" then parses start -5 and is rejected.
                char c = tok[i];
                if (c != '+' && c != '-' && c != ':') continue;
                if (double.TryParse(tok[..i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double a)
                    && double.TryParse(tok[(i + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double b))
                {
                    // "10+5" and "10:5" give a 5 ms frame at 10; "10-25" gives 15 ms; "25-10"
                    // gives -15 and is dropped.
                    double dur = c == '-' ? b - a : b;
                    if (dur <= 0 || a < 0) return false;
                    f = new Frame(a, dur, "Frame " + index);
                    return true;
                }
                // Only the first separator is tried; if either side fails to parse, the whole
                // token is rejected.
                return false;
            }
            return false;
        }
    }
}
