/*
 * Builds a bitmap in which a pixel's fitted lifetime picks the palette row and a 0..1 intensity
 * value picks the column. Pixels with no intensity are written fully transparent.
 */
using System;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Dravario.Base.Histogram;
using Dravario.UI.Utils;

namespace VelbeTia.Services
{
    /// <summary>Per-pixel rendering for the Fit∩Intensity fuse: τ picks the colormap cell
    /// (same bin axis as the Fit view), the intensity level drives the cell's intensity axis.</summary>
    public static class FusedImageRenderer
    {
        public static unsafe WriteableBitmap? Render(float[,] tauNs, float[,] luma01,
                                                     Color[,] palette, double loNs, double hiNs)
        {
            int ny = tauNs.GetLength(0), nx = tauNs.GetLength(1);
            // Both arrays must have the same shape; unlike the Fit view, there is no fallback when
            // they don't, and null is returned.
            if (ny <= 0 || nx <= 0 || luma01.GetLength(0) != ny || luma01.GetLength(1) != nx)
                return null;

            int tauBins = palette.GetLength(0), countBins = palette.GetLength(1);
            int tMax = tauBins - 1, cMax = countBins - 1;
            double lo = loNs, hi = hiNs;
            // An empty or inverted range is replaced by 0..1 ns, so the bin axis always has
            // positive width.
            if (hi <= lo) { lo = 0; hi = 1; }
            var axis = new BinAxis(lo, hi, tauBins);   // same τ axis as FitImageRenderer

            var bmp = new WriteableBitmap(new PixelSize(nx, ny), new Vector(96, 96),
                                          PixelFormat.Bgra8888, AlphaFormat.Unpremul);
            using (var fb = bmp.Lock())
            {
                var dst = (uint*)fb.Address;
                for (int y = 0; y < ny; y++)
                    for (int x = 0; x < nx; x++)
                    {
                        double l = luma01[y, x];
                        // Only the intensity value marks background; a pixel with τ ≤ 0 but
                        // positive intensity is still drawn, in whatever bin the clamped FindBin
                        // result gives.
                        if (l <= 0) { *dst++ = 0; continue; }   // appearance-zero / background
                        int tb = Math.Clamp(axis.FindBin(tauNs[y, x]), 0, tMax);
                        // With 64 intensity bins, luma 0.5 gives 0.5 × 63 = 31.5, which truncates
                        // to column 31.
                        int cb = Math.Clamp((int)(Math.Clamp(l, 0, 1) * cMax), 0, cMax);
                        *dst++ = (uint)palette[tb, cb];
                    }
            }
            return bmp;
        }
    }
}
