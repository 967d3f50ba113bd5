namespace VelbeTia.Models;

/// <summary>
/// Per-pixel decay histograms with image size, channel count and time per bin in nanoseconds.
/// </summary>
public sealed record PixelDecays(
    int Width,
    int Height,
    int Channels,
    int[] Histograms,   // flat, length = Channels*Height*Width
    double NsPerBin);
