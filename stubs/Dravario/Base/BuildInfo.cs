// Stand-in for the maker's Dravario.Base BuildInfo: build facts read from the built assembly's attributes.
using System.Reflection;

namespace Dravario.Base;

/// <summary>
/// Version: AssemblyInformationalVersion without its "+hash" suffix. Hash: assembly metadata
/// "Hash", else that suffix. Branch: assembly metadata "Branch". Time: when the assembly file was
/// written. "unknown" where the assembly has none.
/// </summary>
public static class BuildInfo
{
    private static readonly Assembly Asm = typeof(BuildInfo).Assembly;
    private static readonly string Informational =
        Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Asm.GetName().Version?.ToString() ?? "unknown";

    public static string Version => Informational.Split('+')[0];
    public static string Branch => Metadata("Branch") ?? "unknown";
    public static string Hash => Metadata("Hash")
        ?? (Informational.IndexOf('+') is var i and >= 0 ? Informational[(i + 1)..] : "unknown");
    public static string Time => File.Exists(Asm.Location)
        ? File.GetLastWriteTimeUtc(Asm.Location).ToString("yyyy-MM-dd HH:mm:ss") : "unknown";

    private static string? Metadata(string key) => Asm.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == key && !string.IsNullOrEmpty(a.Value))?.Value;
}
