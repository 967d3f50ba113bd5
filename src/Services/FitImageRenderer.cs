using System;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Dravario.Base.Histogram;
using Dravario.UI.Utils;

namespace VelbeTia.Services
{
    /// <summary>Renders a fitted per-pixel τ image through a 2D colormap palette: τ selects the
    /// palette's τ bin, the pixel's count selects its intensity bin.</summary>
    public static class FitImageRenderer
    {
        /// <summary>Auto range from the valid (τ&gt;0, and count&gt;0 when counted) pixels.</summary>
        public static (double Lo, double Hi) AutoRange(float[,] tauNs, int[,]? counts)
        {
            int ny = tauNs.GetLength(0), nx = tauNs.GetLength(1);
            // Counts are used only when their shape matches the τ image; otherwise every pixel is
            // treated as counted.
            bool hasCounts = counts != null && counts.GetLength(0) == ny && counts.GetLength(1) == nx;
            double lo = double.MaxValue, hi = double.MinValue;
            for (int y = 0; y < ny; y++)
                for (int x = 0; x < nx; x++)
                {
                    if (hasCounts && counts![y, x] <= 0) continue;
                    double t = tauNs[y, x];
                    if (t <= 0) continue;
                    if (t < lo) lo = t;
                    if (t > hi) hi = t;
                }
            // If no pixel is valid, or all valid pixels share one τ, the range falls back to (0,
            // 1) so the bin axis still has a positive width.
            return hi > lo ? (lo, hi) : (0, 1);
        }

        public static WriteableBitmap? Render(float[,] tauNs, int[,]? counts,
                                              Color[,] palette, int intensityMax)
        {
            var (lo, hi) = AutoRange(tauNs, counts);
            return Render(tauNs, counts, palette, intensityMax, lo, hi);
        }

        /// <summary>Looks each pixel up in the 2D colormap: tauBin from τ over
        /// [loNs, hiNs], countBin from the pixel count relative to `intensityMax`.
        /// No τ→intensity coupling.</summary>
        public static unsafe WriteableBitmap? Render(float[,] tauNs, int[,]? counts,
                                              Color[,] palette, int intensityMax,
                                              double loNs, double hiNs)
        {
            int ny = tauNs.GetLength(0), nx = tauNs.GetLength(1);
            if (ny <= 0 || nx <= 0) return null;
            bool hasCounts = counts != null && counts.GetLength(0) == ny && counts.GetLength(1) == nx;

            int tauBins = palette.GetLength(0), countBins = palette.GetLength(1);
            int tMax = tauBins - 1, cMax = countBins - 1;
            double lo = loNs, hi = hiNs;
            // An empty or inverted range falls back to (0, 1), the same as AutoRange.
            if (hi <= lo) { lo = 0; hi = 1; }
            var axis = new BinAxis(lo, hi, tauBins);   // τ bin over the shared τ range
            // A floor of 1 prevents division by zero or by a negative maximum.
            double cm = Math.Max(1, intensityMax);

            var bmp = new WriteableBitmap(new PixelSize(nx, ny), new Vector(96, 96),
                                          PixelFormat.Bgra8888, AlphaFormat.Unpremul);
            using (var fb = bmp.Lock())
            {
                var dst = (uint*)fb.Address;
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                    {
                        // Without usable counts, every pixel counts as 1, so it is drawn whenever
                        // τ is positive.
                        int cn = hasCounts ? counts![y, x] : 1;
                        double t = tauNs[y, x];
                        // A transparent pixel marks background or an invalid fit.
                        if (cn <= 0 || t <= 0) { *dst++ = 0; continue; }   // zero background / invalid
                        int tb = Math.Clamp(axis.FindBin(t), 0, tMax);
                        // The count is scaled against intensityMax and clamped to [0, 1]. For
                        // example, with cn = 50, a maximum of 200 and 64 bins, this gives
                        // (int)(0.25 * 63) = 15.
                        int cb = Math.Clamp((int)(Math.Clamp(cn / cm, 0, 1) * cMax), 0, cMax);
                        *dst++ = (uint)palette[tb, cb];
                    }
            }
            return bmp;
        }
    }
}
