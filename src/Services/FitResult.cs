namespace VelbeTia.Services
{
    /// <summary>Result of a per-pixel multi-exponential fit. Arrays indexed [y, x]. Immutable
    /// once produced; shared by the cache and both views.</summary>
    public sealed record FitResult(
        int Width,
        int Height,
        float[,] TauNs,     // per-pixel amplitude-weighted lifetime, ns (0 where invalid)
        float[,] Amplitude, // per-pixel total amplitude Σ a_i (0 where invalid)
        double MedianTauNs);
}
