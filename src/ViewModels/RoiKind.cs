namespace VelbeTia.ViewModels;

/// <summary>
/// Which kind of ROI drew a chart.
/// </summary>
public enum RoiKind { Intensity, Decay, Lifetime }
