namespace VelbeTia.Models;

/// <summary>What the export dialog and Open in Fiji ask the export service for.</summary>
public sealed class ExportRequest
{
    public ExportScope Scope { get; init; }
    public ExportFormat Format { get; init; }
    public ExportLayers Layers { get; init; }
    public string OutputPath { get; init; } = "";
    public int RangeStart { get; init; } = 1;   // 1-based frame numbers
    public int RangeEnd { get; init; } = 1;
}

/// <summary>The layers of one captured frame as plain row-major arrays.</summary>
public sealed class FrameLayers
{
    public int Width { get; init; }
    public int Height { get; init; }
    public string Name { get; init; } = "";
    public uint[]? Intensity { get; init; }
    public float[]? LifetimeNs { get; init; }
    public byte[]? CompositeRgba { get; init; }
}
