// Stand-in for the maker's Dravario.Base.Histogram BinAxis: equal-width bins over a value range.
namespace Dravario.Base.Histogram;

public sealed class BinAxis
{
    private readonly double _lo, _scale;

    public BinAxis(double lo, double hi, int bins)
    {
        _lo = lo;
        _scale = bins / (hi - lo);
    }

    /// <summary>Bin of x: 0 for [lo, lo + width), bins − 1 for the last; outside values fall outside 0..bins − 1.</summary>
    public int FindBin(double x) => (int)Math.Floor((x - _lo) * _scale);
}
