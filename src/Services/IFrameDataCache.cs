using Dravario.FLIM;

namespace VelbeTia.Services;

/// <summary>What the session uses of the frame cache: photons of a file's time window.</summary>
public interface IFrameDataCache
{
    bool TryGet(string file, long offsetTicks, long durationTicks, out FrameData data);
    void Store(string file, long offsetTicks, long durationTicks, in FrameData data);
    void Clear();
}
