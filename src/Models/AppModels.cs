/*
 * Option enums for display, intensity scaling, chroma upsampling, estimation and export choices.
 */
namespace VelbeTia.Models;

public enum DisplayMode { Intensity, Lifetime, Fit, AiColor }
public enum IntensityScale { Linear, Log, Sqrt }
public enum ChromaUpsampling { Guided, Bilinear, Nearest }
public enum Estimator { Median, Mean }

public enum ExportFormat { MultiPageTiff, PerFrameTiff, Png }

[Flags]
public enum ExportLayers
{
    None = 0,
    Intensity = 1 << 0,
    LifetimeNs = 1 << 1,
    Composite = 1 << 2,
    /// <summary>
    /// All ORs the three layer bits, giving 7; None is 0, meaning no layer is selected.
    /// </summary>
    All = Intensity | LifetimeNs | Composite,
}

public enum ExportScope
{
    CurrentFrame,
    AllFrames,
    Range,
}
