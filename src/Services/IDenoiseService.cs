namespace VelbeTia.Services;

/// <summary>
/// Denoises a photon-count frame. Optional: when unavailable the caller keeps the raw counts.
/// </summary>
public interface IDenoiseService
{
    /// <summary>
    /// When false, DenoiseAsync returns null and callers keep the raw counts.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Returns the denoised float image, or null when denoising is not available.
    /// </summary>
    Task<float[,]?> DenoiseAsync(int[,] counts, CancellationToken ct = default);
}
