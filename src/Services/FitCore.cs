using System;
using System.Collections.Generic;
using Dravario.FLIM;
using Dravario.FLIM.Fit;
using VelbeTia.Models;

namespace VelbeTia.Services
{
    /// <summary>Thread-safe core: runs the Tail fit over a pre-gathered <see cref="PixelDecays"/>
    /// and turns the (a_i, τ_i) parameters into per-pixel amplitude-weighted mean lifetime.
    /// No UI/IO/shared-state dependencies.</summary>
    public static class FitCore
    {
        /// <param name="components">Number of exponential components (&gt;= 1).</param>
        /// <param name="iterations">Fit iterations.</param>
        /// <param name="progress">0..1 coarse progress (cooperative; fire-and-forget).</param>
        public static FitResult Run(PixelDecays pd, int components, int iterations,
                                    IProgress<double>? progress = null,
                                    CancellationToken ct = default)
        {
            // Rejects a zero or negative count before sizing the parameter array, since N = 2 *
            // components would otherwise be zero or negative.
            if (components <= 0)
                throw new ArgumentException("components must be positive");

            int P = pd.Width * pd.Height, N = 2 * components;
            // Per pixel, each component gets an amplitude of 1/N followed by a lifetime evenly
            // spaced across the record.
            double[] P0 = new double[P * N];
            for (int p = 0; p < P; p++)
                for (int i = 0; i < components; i++)
                {
                    P0[p * N + 2 * i] = 1.0 / components;
                    // Lifetimes start in channel units, spread evenly inside the record. For
                    // example, with 256 channels and 3 components, the starting lifetimes are 64,
                    // 128 and 192.
                    P0[p * N + 2 * i + 1] = pd.Channels * (i + 1.0) / (components + 1.0);
                }
            ct.ThrowIfCancellationRequested();
            // The fit reads the starting guesses in P0 and overwrites them with the fitted (a, τ)
            // pairs, so P0 holds the results after this call.
            TailEmFit.Fit(components, pd.Channels, pd.Histograms, P0, iterations);
            progress?.Report(0.85);

            // Per-pixel validity -- no NaN/Inf in any (a,τ) and 0 < τ <= Channels*10;
            // then a = Σa_i, τ = Σ(a_i τ_i)/Σa_i.
            var tau = new float[pd.Height, pd.Width];
            var amp = new float[pd.Height, pd.Width];
            var tausValid = new List<double>(P);
            // A lifetime is in channel units at this point, so the upper bound is ten record
            // lengths.
            double maxTau = pd.Channels * 10.0;
            for (int y = 0; y < pd.Height; y++)
                for (int x = 0; x < pd.Width; x++)
                {
                    int p = y * pd.Width + x;
                    double a = 0, atau = 0;
                    bool ok = true;
                    for (int i = 0; i < components; i++)
                    {
                        double pa = P0[p * N + 2 * i], ptau = P0[p * N + 2 * i + 1];
                        if (!double.IsFinite(pa) || double.IsNaN(ptau) || double.IsInfinity(ptau) ||
                            ptau <= 0 || ptau > maxTau)
                        { ok = false; break; }
                        a += pa;
                        atau += pa * ptau;
                    }
                    // Amplitude-weighted mean in channels, converted to ns. For example, a = (0.5,
                    // 0.5) with τ = (10, 30) gives 20 channels, which is 1 ns at 0.05 ns per bin.
                    double T = (ok && a > 0) ? atau / a * pd.NsPerBin : 0;
                    tau[y, x] = (float)T;
                    amp[y, x] = (float)(ok ? a : 0);
                    // Only pixels with a positive lifetime feed the median, so invalid pixels
                    // don't drag it toward 0.
                    if (T > 0) tausValid.Add(T);
                }

            progress?.Report(1.0);
            return new FitResult(pd.Width, pd.Height, tau, amp, Median(tausValid));
        }

        private static double Median(List<double> v)
        {
            // An empty list (no valid pixels) gives a median of 0, matching the "invalid" value
            // used in the arrays.
            if (v.Count == 0) return 0;
            // Sorts the caller's list in place.
            v.Sort();
            int m = v.Count / 2;
            return v.Count % 2 == 1 ? v[m] : 0.5 * (v[m - 1] + v[m]);
        }
    }
}
