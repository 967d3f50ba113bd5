// Stand-in for the maker's Dravario.UI library (Utils): the lookup tables VelbeTia colours images with.
namespace Dravario.UI.Utils;

public static class Luts1D
{
    /// <summary>256 greys from black to white, evenly spaced in CIELAB lightness.</summary>
    public static Color[] BlackWhiteLab { get; } = Enumerable.Range(0, 256).Select(i =>
    {
        double l = 100.0 * i / 255, y = l > 8 ? Math.Pow((l + 16) / 116, 3) : l / 903.3;
        double s = y <= 0.0031308 ? 12.92 * y : 1.055 * Math.Pow(y, 1 / 2.4) - 0.055;
        byte v = (byte)Math.Round(Math.Clamp(s, 0, 1) * 255);
        return Color.FromArgb(255, v, v, v);
    }).ToArray();
}

public static class Luts2D
{
    private static readonly (double At, uint Rgb)[] Stops =
        { (0, 0x1F6FD8), (0.3, 0x16B3A6), (0.55, 0x7EC832), (0.75, 0xF2D11E), (0.9, 0xEF7D1A), (1, 0xE0301F) };

    /// <summary>[τ bins, intensity bins]: hue along τ through the panel's colour-map stops, brightness
    /// along intensity from black to the full colour.</summary>
    public static Color[,] Preview { get; } = Build(256, 64);

    private static Color[,] Build(int tauBins, int intensityBins)
    {
        var lut = new Color[tauBins, intensityBins];
        for (int t = 0; t < tauBins; t++)
        {
            double f = (double)t / (tauBins - 1);
            int k = 1;
            while (k < Stops.Length - 1 && Stops[k].At < f) k++;
            var (a0, c0) = Stops[k - 1];
            var (a1, c1) = Stops[k];
            double u = Math.Clamp((f - a0) / (a1 - a0), 0, 1);
            double Ch(int shift) => ((c0 >> shift) & 0xFF) * (1 - u) + ((c1 >> shift) & 0xFF) * u;
            double r = Ch(16), g = Ch(8), b = Ch(0);
            for (int i = 0; i < intensityBins; i++)
            {
                double v = (double)i / (intensityBins - 1);
                lut[t, i] = Color.FromArgb(255, (byte)Math.Round(r * v), (byte)Math.Round(g * v), (byte)Math.Round(b * v));
            }
        }
        return lut;
    }
}
