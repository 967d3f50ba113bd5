using System.Text.Json;
using VelbeTia.Configuration;

namespace VelbeTia.Services;

/// <summary>Holds the live settings and writes them to the state.json that App overlays at start.</summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly string _statePath = Dravario.Base.Utils.AppDataPaths.ForApp("VelbeTia", "state.json");

    public SettingsService(PreviewConfiguration config) => Config = config;

    public PreviewConfiguration Config { get; }

    public event Action? Changed;

    public void Save()
    {
        File.WriteAllText(_statePath, JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true }));
        Changed?.Invoke();
    }
}
