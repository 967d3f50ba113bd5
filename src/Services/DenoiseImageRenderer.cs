using System;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Dravario.UI.Utils;

namespace VelbeTia.Services;

/// <summary>
/// Renders a denoised (continuous) intensity field to an intensity-channel colour
/// bitmap, for the two ML display modes.
/// </summary>
public static class DenoiseImageRenderer
{
    /// <summary>
    /// LUT normalisation + colouring:
    ///   log = true  &rarr; log1p stretch across the data range, through the LUT
    ///   log = false &rarr; linear normalisation against the data range, then a
    ///                     gamma CURVE (value^gamma) before the LUT
    /// </summary>
    public static unsafe WriteableBitmap? Render(float[,] denoised, Color[] palette,
        double gamma, bool log)
    {
        int h = denoised.GetLength(0), w = denoised.GetLength(1);
        if (h <= 0 || w <= 0) return null;
        // A palette of one colour or none cannot span a range, so the built-in black-to-white
        // table stands in; with it, last is at least 1.
        var pal = palette is { Length: > 1 } ? palette : Luts1D.BlackWhiteLab;
        int last = pal.Length - 1;

        double lo = double.MaxValue, hi = double.MinValue;
        for (int r = 0; r < h; r++)
            for (int x = 0; x < w; x++)
            {
                double v = denoised[r, x];
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
        // A flat image (all values equal) or an unscanned range falls back to [0, 1], so a
        // constant field maps to the bottom colour or clamps rather than dividing by zero.
        if (hi <= lo) { lo = 0; hi = 1; }

        var wb = new WriteableBitmap(new PixelSize(w, h), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using (var fb = wb.Lock())
        {
            uint* dst = (uint*)fb.Address;
            if (log)
            {
                // Normalise in log1p space (values can be negative, hence the
                // clamp to >= 0 first).
                double lLo = Math.Log(Math.Max(1.0, lo + 1.0));
                // Both ends are floored at log(1) = 0, so a range of lo = -5, hi = 99 normalises
                // over [0, log 100] and negatives land on the first colour.
                double lHi = Math.Log(Math.Max(1.0, hi + 1.0));
                // Even when both ends are floored to zero, the 1e-9 floor keeps the division
                // finite.
                double span = Math.Max(1e-9, lHi - lLo);
                for (int r = 0; r < h; r++)
                    for (int x = 0; x < w; x++)
                    {
                        // The clamp to zero keeps Log1p defined; the pixel order matches the
                        // row-major buffer written by dst++, which assumes rows are packed with no
                        // padding.
                        double v = Math.Log(1f + Math.Max(0f, denoised[r, x]));
                        double t = Math.Clamp((v - lLo) / span, 0, 1);
                        *dst++ = (uint)pal[Math.Clamp((int)(t * last), 0, last)];
                    }
            }
            else
            {
                // Linear map to [0, 1], gamma curve, then the LUT.
                double span = Math.Max(1e-9, hi - lo);
                // A zero or negative gamma is treated as 1, leaving the linear ramp unchanged; for
                // example gamma 2 maps t = 0.5 to 0.25.
                double g = gamma > 0 ? gamma : 1.0;
                for (int r = 0; r < h; r++)
                    for (int x = 0; x < w; x++)
                    {
                        double t = Math.Clamp((denoised[r, x] - lo) / span, 0, 1);
                        if (g != 1.0) t = Math.Pow(t, g);
                        *dst++ = (uint)pal[Math.Clamp((int)(t * last), 0, last)];
                    }
            }
        }
        return wb;
    }
}
