/*
 * Builds frame lists from uniform millisecond timings or from a text spec, and starts or cancels
 * frame prefetching.
 */
using VelbeTia.Models;

namespace VelbeTia.Services;

public interface IFrameManager
{
    IReadOnlyList<Frame> BuildUniform(double totalMs, double frameMs, double bufferMs);
    IReadOnlyList<Frame> ParseExplicit(string spec);
    void Prefetch(IReadOnlyList<Frame> frames, int currentIndex, int ahead = 2);
    void CancelPrefetch();                                         // abort in-flight prefetch
}
