using Avalonia.Media.Imaging;
using VelbeTia.Models;
using Dravario.FLIM;
using PhotonratStyleColor = Dravario.UI.Utils.Color;

namespace VelbeTia.Services;

/// <summary>
/// The preview's viewing state and rendering contract.
/// </summary>
public interface IPreviewSession
{
    string FileName { get; set; }
    TimeSpan Offset { get; set; }        // ROI start
    TimeSpan Duration { get; set; }      // ROI duration
    int Binning { get; set; }            // spatial (xy) binning
    (double Min, double Max) IntensityWindow { get; set; }
    IntensityScale Scale { get; set; }
    double Gamma { get; set; }
    PhotonratStyleColor[] Palette { get; set; } // lifetime palette
    VelbeTia.Models.Estimator Estimator { get; set; }
    (double Min, double Max) Gate { get; set; }               // channels
    bool GateIntensity { get; set; }
    (double Min, double Max) LifetimeRange { get; set; }      // channels
    (double Min, double Max) FitTauRange { get; set; }        // ns
    /// <summary>
    /// Nullable, unlike Palette; a null value means no 2D palette is set.
    /// </summary>
    PhotonratStyleColor[,]? Palette2D { get; set; }
    ImageOrientation Orientation { get; set; }
    DisplayMode DisplayMode { get; set; }
    // ── rendered outputs ────────────────────────────────────────────────────
    WriteableBitmap IntensityBitmap { get; }
    WriteableBitmap LifetimeBitmap { get; }
    WriteableBitmap FitBitmap { get; }
    WriteableBitmap DisplayBitmap { get; }
    long[] DecayCounts { get; }
    long[] IntensityHistCounts { get; }
    int IntensityMax { get; }
    long[] LifetimeHistCounts { get; }
    /// <summary>
    /// A channel index, not a time; multiply by NsPerChannel to get nanoseconds.
    /// </summary>
    int DecayMaxChannel { get; }
    int LifetimeMaxChannel { get; }
    long[] CountRate { get; }
    /// <summary>
    /// Converts decay channels to time: channel 100 at 0.05 ns per channel is 5 ns.
    /// </summary>
    double NsPerChannel { get; }
    FrameData? CurrentFrame { get; }

    // Raw 2D per-pixel arrays of the displayed frame (null until a frame is built).
    Array? IntensityData { get; }
    /// <summary>
    /// Like IntensityData, typed as Array, so check rank and element type before casting.
    /// </summary>
    Array? LifetimeNsData { get; }
    Array? FitTauNsData { get; }
    double FitMedianTauNs { get; }                       // median fitted τ (ns)
    long[] FitTauHistCounts { get; }                     // fitted-τ histogram bins
    /// <summary>
    /// Already in nanoseconds, unlike the channel-based maxima.
    /// </summary>
    double FitTauMaxNs { get; }
    TimeSpan FileDuration { get; }
    long PhotonCount { get; }
    string Error { get; }
    bool IsBusy { get; }

    Task PrefetchFrameAsync(TimeSpan offset, TimeSpan duration, CancellationToken ct = default);

    /// <summary>
    /// Builds the displayed frame's per-pixel decays.
    /// </summary>
    PixelDecays BuildPixelDecays(int fitChannels);

    // Publish a fit result from an external service.
    void SetFitResult(FitResult fit);

    /// <summary>Renders the current pipeline settings to DisplayBitmap.</summary>
    Task RenderFrameAsync(TimeSpan offset, TimeSpan duration, CancellationToken ct = default);
    /// <summary>
    /// Carries no arguments, so handlers re-read the properties they need.
    /// </summary>
    event Action? Updated;
}
