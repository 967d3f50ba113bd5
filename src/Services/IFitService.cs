using System.Threading.Tasks;

namespace VelbeTia.Services;

/// <summary>
/// Exponential lifetime fit service.
/// </summary>
public interface IFitService
{
    /// <summary>
    /// CachedForCurrent takes the same components and iterations, so a lookup with other values
    /// targets a different fit request.
    /// </summary>
    Task<FitResult> FitCurrentFrameAsync(int components, int iterations,
        IProgress<double>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Takes the frame list explicitly and returns no FitResult to the caller.
    /// </summary>
    Task FitAllFramesAsync(IReadOnlyList<VelbeTia.Models.Frame> frames,
        int components, int iterations, IProgress<double>? progress = null, CancellationToken ct = default);

    // Cached result for the current frame and fit request, or null.
    FitResult? CachedForCurrent(int components, int iterations);

    // Number of cached fit results.
    int CachedCount { get; }
    void ClearCache();

    // Raised when fit results change.
    event Action? CacheChanged;

    // Raised when cached results become stale; carries how many cached frames are affected.
    event Action<int>? CacheStale;
}
