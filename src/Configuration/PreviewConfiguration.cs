using System.Text.Json;
using System.Text.RegularExpressions;
using VelbeTia.Models;

namespace VelbeTia.Configuration;

/// <summary>
/// The program's settings: defaults here, the user's saved state.json laid over them at start,
/// then <c>${name}</c> values from an optional config.json beside the executable.
/// </summary>
public sealed class PreviewConfiguration
{
    public string Theme { get; set; } = "Dark";
    public string OpeningBehaviour { get; set; } = "openEmpty";   // "openEmpty" or "openLast"
    public List<string> RecentFiles { get; set; } = new();         // newest first
    public string FijiExecutable { get; set; } = "";
    public int ImageRotation { get; set; }
    public bool ImageFlipX { get; set; }
    public bool ImageFlipY { get; set; }
    public AiSettings Ai { get; set; } = new();

    /// <summary>
    /// Replaces <c>${name}</c> in the string settings with the values of config.json beside the
    /// executable (a JSON object of names to strings); no file, no change.
    /// </summary>
    public void InterpolateFromConfigJSON()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        if (!File.Exists(path))
            return;

        var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
        string Interpolate(string s) => Regex.Replace(s, @"\$\{([^}]+)\}",
            m => values.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

        Theme = Interpolate(Theme);
        OpeningBehaviour = Interpolate(OpeningBehaviour);
        FijiExecutable = Interpolate(FijiExecutable);
        RecentFiles = RecentFiles.Select(Interpolate).ToList();
    }
}
