// Stand-in for the maker's Dravario.FLIM LifetimeEstimators: lifetime of a pixel from its dt values.
using VelbeTia.Models;

namespace Dravario.FLIM;

public static class LifetimeEstimators
{
    /// <summary>
    /// Lifetime in channels over ascending dt values inside [gateMin, gateMax) (no gate when
    /// gateMax &lt;= gateMin): Mean gives mean − gate start, Median gives (median − gate start) / ln 2;
    /// no values give 0.
    /// </summary>
    public static Func<ReadOnlyMemory<uint>, double> Gated(Estimator estimator, double gateMin, double gateMax)
    {
        bool gated = gateMax > gateMin;
        double start = gated ? gateMin : 0;
        return values =>
        {
            var s = values.Span;
            int lo = 0, hi = s.Length;
            if (gated)
            {
                lo = LowerBound(s, gateMin);
                hi = LowerBound(s, gateMax);
            }
            int n = hi - lo;
            if (n <= 0) return 0;
            if (estimator == Estimator.Mean)
            {
                double sum = 0;
                for (int i = lo; i < hi; i++) sum += s[i];
                return sum / n - start;
            }
            int m = lo + n / 2;
            double median = n % 2 == 1 ? s[m] : 0.5 * ((double)s[m - 1] + s[m]);
            return (median - start) / Math.Log(2);
        };
    }

    // First index whose value is >= v.
    private static int LowerBound(ReadOnlySpan<uint> s, double v)
    {
        int lo = 0, hi = s.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (s[mid] < v) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
}
