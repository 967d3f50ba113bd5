// Stand-in for the maker's Dravario.FLIM FrameData: the photons of one time window.
namespace Dravario.FLIM;

/// <summary>Photons of one window as parallel arrays: x, y (0..4095) and dt channel.</summary>
public readonly struct FrameData
{
    public FrameData(ushort[] x, ushort[] y, ushort[] dt)
    {
        X = x; Y = y; Dt = dt;
    }

    public ushort[] X { get; }
    public ushort[] Y { get; }
    public ushort[] Dt { get; }
    public int Count => X?.Length ?? 0;
    /// <summary>Memory held: three ushorts (6 bytes) a photon.</summary>
    public long Bytes => 6L * Count;
}
