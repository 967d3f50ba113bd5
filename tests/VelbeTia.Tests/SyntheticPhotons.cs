using PureHDF;

namespace VelbeTia.Tests;

/// <summary>
/// Writes photon files in the photon file layout of README.md: left half (x &lt; 2048) lifetime 2 ns, right half
/// 4 ns, exponential dt, x and y uniform over 0..4095, count rate rising linearly from 0.5× to 1.5×
/// photonsPerMs over the file. Fixed seed, so every file with the same arguments is the same.
/// </summary>
public static class SyntheticPhotons
{
    public static void Write(string path, int durationMs = 100, int photonsPerMs = 2000, double nsPerChannel = 0.05)
    {
        var rnd = new Random(1234);
        var ms = new ulong[durationMs + 1];
        var x = new List<ushort>();
        var y = new List<ushort>();
        var dt = new List<ushort>();
        for (int k = 0; k < durationMs; k++)
        {
            ms[k] = (ulong)x.Count;
            int n = (int)Math.Round(photonsPerMs * (0.5 + (k + 0.5) / durationMs));
            for (int i = 0; i < n; i++)
            {
                int px = rnd.Next(4096);
                double tau = (px < 2048 ? 2.0 : 4.0) / nsPerChannel;
                x.Add((ushort)px);
                y.Add((ushort)rnd.Next(4096));
                dt.Add((ushort)Math.Min(4095, (int)(-tau * Math.Log(1 - rnd.NextDouble()))));
            }
        }
        ms[durationMs] = (ulong)x.Count;
        new H5File
        {
            ["photons"] = new H5Group
            {
                ["x"] = x.ToArray(),
                ["y"] = y.ToArray(),
                ["dt"] = dt.ToArray(),
                ["ms"] = ms,
                Attributes = new() { ["dt_channel"] = nsPerChannel },
            },
        }.Write(path);
    }

    /// <summary>Writes a file into a fresh temp folder and returns its path.</summary>
    public static string NewFile(int durationMs = 100, int photonsPerMs = 2000)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("velbetia-photons").FullName, "synthetic.photons");
        Write(path, durationMs, photonsPerMs);
        return path;
    }
}
