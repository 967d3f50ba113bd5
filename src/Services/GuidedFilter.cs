using System;

namespace VelbeTia.Services;

/// <summary>
/// Guided image filtering (He et al.) used to sharpen upsampled chroma
/// using the high-resolution luma as the guide. Plus bilinear and nearest upsamplers.
/// Box means use a prefix-sum (summed-area table) so cost is O(pixels).
/// </summary>
public static class GuidedFilter
{
    /// <summary>
    /// Guided upsampling of a low-res field (e.g. chroma) to hi-res guide resolution.
    /// field: low-res field [lh,lw]. lowGuide/hiGuide: [lh,lw] and [hh,hw] luminance guides.
    /// Returns hi-res upsampled-and-filtered field.
    /// </summary>
    public static float[,] GuidedUpsample(float[,] field, float[,] lowGuide, float[,] hiGuide,
        int radius, double eps)
    {
        int lh = field.GetLength(0), lw = field.GetLength(1);
        int hh = hiGuide.GetLength(0), hw = hiGuide.GetLength(1);
        // Coefficients a and b are computed at low resolution, so the low guide must share the
        // field's shape.
        if (lowGuide.GetLength(0) != lh || lowGuide.GetLength(1) != lw)
            throw new ArgumentException("lowGuide must match field size");

        // Radius is at least 1, giving a window of at least 3x3.
        int r = Math.Max(1, radius);
        var meanI = BoxMean(lowGuide, r);
        var meanP = BoxMean(field, r);
        var meanII = BoxMean(Mul(lowGuide, lowGuide), r);
        var meanIP = BoxMean(Mul(lowGuide, field), r);

        var a = new float[lh, lw];
        var b = new float[lh, lw];
        for (int y = 0; y < lh; y++)
            for (int x = 0; x < lw; x++)
            {
                double mi = meanI[y, x], mp = meanP[y, x];
                // Local variance as E[I²]−E[I]²; it can go slightly negative from float rounding.
                double varI = meanII[y, x] - mi * mi;
                double cov = meanIP[y, x] - mi * mp;
                // eps damps the edge response: where guide variance is much smaller than eps, A
                // tends to 0 and q falls to the local field mean. The 1e-12 floor stops division
                // by zero when eps is 0.
                double A = cov / (Math.Max(varI + eps, 1e-12));
                a[y, x] = (float)A;
                b[y, x] = (float)(mp - A * mi);
            }

        // Averaging a and b over overlapping windows smooths the coefficients before they are
        // applied.
        var meanA = BoxMean(a, r);
        var meanB = BoxMean(b, r);
        // Upsample a,b to hi-res and evaluate: q = meanA * I_hi + meanB
        var meanAup = BilinearResize(meanA, hh, hw);
        var meanBup = BilinearResize(meanB, hh, hw);
        var q = new float[hh, hw];
        for (int y = 0; y < hh; y++)
            for (int x = 0; x < hw; x++)
                q[y, x] = meanAup[y, x] * hiGuide[y, x] + meanBup[y, x];
        return q;
    }

    public static float[,] Bilinear(float[,] field, int h, int w) => BilinearResize(field, h, w);

    public static float[,] Nearest(float[,] field, int h, int w)
    {
        int sh = field.GetLength(0), sw = field.GetLength(1);
        var dst = new float[h, w];
        for (int y = 0; y < h; y++)
        {
            // Integer nearest index; Max(1, …) avoids division by zero for zero target sizes.
            int sy = Math.Min(sh - 1, y * sh / Math.Max(1, h));
            for (int x = 0; x < w; x++)
            {
                int sx = Math.Min(sw - 1, x * sw / Math.Max(1, w));
                dst[y, x] = field[sy, sx];
            }
        }
        return dst;
    }

    private static float[,] Mul(float[,] a, float[,] b)
    {
        int h = a.GetLength(0), w = a.GetLength(1);
        var r = new float[h, w];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) r[y, x] = a[y, x] * b[y, x];
        return r;
    }

    // Box mean with window radius r (window size 2r+1) via prefix sums.
    private static float[,] BoxMean(float[,] src, int r)
    {
        int h = src.GetLength(0), w = src.GetLength(1);
        // S has an extra zero row and column, so the four-corner sum needs no bounds checks.
        var S = new double[h + 1, w + 1];
        for (int y = 0; y < h; y++)
        {
            double row = 0;
            for (int x = 0; x < w; x++)
            {
                row += src[y, x];
                // Running row sum plus the cell above builds the summed-area table in one pass.
                S[y + 1, x + 1] = S[y, x + 1] + row;
            }
        }
        var dst = new float[h, w];
        for (int y = 0; y < h; y++)
        {
            int y0 = Math.Max(0, y - r), y1 = Math.Min(h - 1, y + r);
            for (int x = 0; x < w; x++)
            {
                int x0 = Math.Max(0, x - r), x1 = Math.Min(w - 1, x + r);
                double sum = S[y1 + 1, x1 + 1] - S[y0, x1 + 1] - S[y1 + 1, x0] + S[y0, x0];
                // Windows are clipped at borders, and count matches the clipped area so edge means
                // are not darkened.
                int count = (y1 - y0 + 1) * (x1 - x0 + 1);
                dst[y, x] = (float)(sum / count);
            }
        }
        return dst;
    }

    // Bilinear resize with half-pixel-center mapping (edge-clamped).
    private static float[,] BilinearResize(float[,] src, int h, int w)
    {
        int sh = src.GetLength(0), sw = src.GetLength(1);
        var dst = new float[h, w];
        double sy = (double)sh / h, sx = (double)sw / w;
        for (int y = 0; y < h; y++)
        {
            // source coordinate for this destination sample (vertical lerp is constant per row)
            double fy = (y + 0.5) * sy - 0.5;
            int y0 = (int)Math.Floor(fy);
            double wy = fy - y0;
            // Edge rows are clamped, so outside samples repeat the border value.
            int yA = Math.Clamp(y0, 0, sh - 1), yB = Math.Clamp(y0 + 1, 0, sh - 1);
            for (int x = 0; x < w; x++)
            {
                double fx = (x + 0.5) * sx - 0.5;
                int x0 = (int)Math.Floor(fx);
                double wx = fx - x0;
                int xA = Math.Clamp(x0, 0, sw - 1), xB = Math.Clamp(x0 + 1, 0, sw - 1);
                double top = src[yA, xA] * (1 - wx) + src[yA, xB] * wx;
                double bot = src[yB, xA] * (1 - wx) + src[yB, xB] * wx;
                dst[y, x] = (float)(top * (1 - wy) + bot * wy);
            }
        }
        return dst;
    }
}
