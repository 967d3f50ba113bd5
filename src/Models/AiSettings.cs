namespace VelbeTia.Models;

/// <summary>
/// Settings of the AI colour fusion; every default is one of the AI settings dialog's options.
/// </summary>
public sealed class AiSettings
{
    public int LumaResolution { get; set; } = 512;
    public int ChromaResolution { get; set; } = 128;
    public ChromaUpsampling Upsampling { get; set; } = ChromaUpsampling.Guided;
    public int GuidedRadius { get; set; } = 2;
    public double GuidedEpsilon { get; set; } = 4e-4;
    public bool Denoise { get; set; }

    public AiSettings Clone() => (AiSettings)MemberwiseClone();
}
