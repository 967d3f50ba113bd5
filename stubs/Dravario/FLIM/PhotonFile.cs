// Stand-in for the maker's Dravario.FLIM photon file reader: HDF5 photon files (layout in README.md), read with PureHDF.
using PureHDF;
using PureHDF.Selections;
using PureHDF.VOL.Native;

namespace Dravario.FLIM;

/// <summary>
/// Group /photons with uint16 datasets x, y, dt, the uint64 dataset ms (index of the first
/// photon of each millisecond, whole milliseconds + 1 entries) and the float64 attribute
/// dt_channel (ns per dt channel).
/// </summary>
public sealed class PhotonFile : IDisposable
{
    private readonly NativeFile _file;
    private readonly IH5Dataset _x, _y, _dt;
    private readonly object _lock = new();

    private PhotonFile(NativeFile file, IH5Dataset x, IH5Dataset y, IH5Dataset dt, ulong[] ms, double nsPerChannel)
    {
        _file = file; _x = x; _y = y; _dt = dt;
        MillisecondIndex = ms;
        NsPerChannel = nsPerChannel;
        Duration = TimeSpan.FromMilliseconds(Math.Max(0, ms.Length - 1));
    }

    public TimeSpan Duration { get; }
    public double NsPerChannel { get; }
    public ulong[] MillisecondIndex { get; }

    public static PhotonFile Open(string path)
    {
        NativeFile file;
        try { file = H5File.OpenRead(path); }
        catch (Exception e) when (e is not IOException and not UnauthorizedAccessException)
        {
            throw new InvalidDataException("not an HDF5 file: " + e.Message, e);
        }
        try
        {
            if (!file.LinkExists("photons")) throw Missing("/photons");
            var g = file.Group("photons");
            foreach (var name in new[] { "x", "y", "dt", "ms" })
                if (!g.LinkExists(name)) throw Missing("/photons/" + name);
            if (!g.AttributeExists("dt_channel")) throw Missing("attribute dt_channel on /photons");
            var ms = g.Dataset("ms").Read<ulong[]>();
            if (ms.Length == 0) throw new InvalidDataException("not a photon file: /photons/ms is empty");
            double ns = g.Attribute("dt_channel").Read<double>();
            return new PhotonFile(file, g.Dataset("x"), g.Dataset("y"), g.Dataset("dt"), ms, ns);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    private static InvalidDataException Missing(string what) => new($"not a photon file: {what} is missing");

    /// <summary>Photons ms[⌊offset⌋] .. ms[⌈offset + duration⌉], clamped to the file.</summary>
    public FrameData Read(TimeSpan offset, TimeSpan duration)
    {
        var ms = MillisecondIndex;
        int last = ms.Length - 1;
        int k0 = (int)Math.Clamp(Math.Floor(offset.TotalMilliseconds), 0, last);
        int k1 = (int)Math.Clamp(Math.Ceiling((offset + duration).TotalMilliseconds), k0, last);
        ulong start = ms[k0], count = ms[k1] - start;
        if (count == 0) return new FrameData([], [], []);
        var sel = new HyperslabSelection(start, count);
        lock (_lock)
            return new FrameData(_x.Read<ushort[]>(sel), _y.Read<ushort[]>(sel), _dt.Read<ushort[]>(sel));
    }

    public void Dispose() => _file.Dispose();
}
