// Stand-in for the maker's Dravario.FLIM.Fit TailEmFit: per-pixel multi-exponential fit of decay histograms.
namespace Dravario.FLIM.Fit;

public static class TailEmFit
{
    /// <summary>
    /// Expectation-maximisation for a mixture of <paramref name="components"/> exponentials
    /// truncated to [0, channels), over each pixel's histogram (pixel p at p * channels; bin k
    /// taken at its centre k + 0.5). <paramref name="p"/> holds (a_i, τ_i) per pixel, τ in
    /// channels: read as start values, overwritten with the fit, a_i being the photons given to
    /// component i (0 for an empty pixel). Pixels run in parallel.
    /// </summary>
    public static void Fit(int components, int channels, int[] histograms, double[] p, int iterations)
    {
        int n = 2 * components, pixels = histograms.Length / channels;
        double T = channels;
        Parallel.For(0, pixels,
            () => new Work(channels, components),
            (px, _, wk) =>
            {
                var (t, c, w, tau, norm, s, st, r) = (wk.T, wk.C, wk.W, wk.Tau, wk.Norm, wk.S, wk.St, wk.R);
                int h0 = px * channels, p0 = px * n, nz = 0;
                double total = 0;
                for (int k = 0; k < channels; k++)
                {
                    int ck = histograms[h0 + k];
                    if (ck <= 0) continue;
                    t[nz] = k + 0.5; c[nz++] = ck; total += ck;
                }
                if (total == 0)
                {
                    for (int i = 0; i < components; i++) p[p0 + 2 * i] = 0;
                    return wk;
                }
                double sumA = 0;
                for (int i = 0; i < components; i++) sumA += Math.Max(0, p[p0 + 2 * i]);
                for (int i = 0; i < components; i++)
                {
                    w[i] = sumA > 0 ? Math.Max(0, p[p0 + 2 * i]) / sumA : 1.0 / components;
                    tau[i] = p[p0 + 2 * i + 1] > 0 ? p[p0 + 2 * i + 1] : T / 2;
                }
                for (int it = 0; it < iterations; it++)
                {
                    for (int i = 0; i < components; i++)
                    {
                        // log of weight / (τ (1 − e^{−T/τ})), the truncated density's factor
                        norm[i] = Math.Log(w[i]) - Math.Log(tau[i]) - Math.Log(-double.ExpM1(-T / tau[i]));
                        s[i] = 0; st[i] = 0;
                    }
                    // One component takes every photon: no responsibilities to weigh.
                    for (int j = 0; j < nz && components == 1; j++) { s[0] += c[j]; st[0] += c[j] * t[j]; }
                    for (int j = 0; j < nz && components > 1; j++)
                    {
                        double max = double.NegativeInfinity, sum = 0;
                        for (int i = 0; i < components; i++)
                        {
                            r[i] = norm[i] - t[j] / tau[i];
                            if (r[i] > max) max = r[i];
                        }
                        for (int i = 0; i < components; i++) sum += r[i] = Math.Exp(r[i] - max);
                        for (int i = 0; i < components; i++)
                        {
                            double share = c[j] * r[i] / sum;
                            s[i] += share; st[i] += share * t[j];
                        }
                    }
                    for (int i = 0; i < components; i++)
                    {
                        w[i] = s[i] / total;
                        if (s[i] <= 0) continue;
                        // The truncated exponential's mean is τ − T e^{−T/τ} / (1 − e^{−T/τ}):
                        // one fixed-point step towards the τ whose mean matches the data.
                        double e = -double.ExpM1(-T / tau[i]);
                        tau[i] = Math.Min(st[i] / s[i] + T * (1 - e) / e, T * 100);
                    }
                }
                for (int i = 0; i < components; i++)
                {
                    p[p0 + 2 * i] = w[i] * total;
                    p[p0 + 2 * i + 1] = tau[i];
                }
                return wk;
            },
            _ => { });
    }

    private sealed class Work(int channels, int components)
    {
        public readonly double[] T = new double[channels], C = new double[channels];
        public readonly double[] W = new double[components], Tau = new double[components], Norm = new double[components],
            S = new double[components], St = new double[components], R = new double[components];
    }
}
