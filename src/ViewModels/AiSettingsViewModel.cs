/*
 * Keeps an editable copy of the AI settings held in `ISettingsService.Config.Ai` and writes them
 * back when the Save command runs. The constructor copies the six values into the bindable
 * properties, and the views change only those copies. Save copies them back into the shared
 * config, persists it and reports success through `Status`.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelbeTia.Models;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

public partial class AiSettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settings;

    // constrained option sets
    public int[] LumaOptions { get; } = new[] { 256, 512, 1024 };
    public int[] ChromaOptions { get; } = new[] { 64, 128, 256, 512 };
    public int[] RadiusOptions { get; } = new[] { 1, 2, 3, 4 };
    /// <summary>
    /// Each epsilon is four times the previous one: 1e-4 × 4 = 4e-4, × 4 = 1.6e-3, × 4 = 6.4e-3.
    /// </summary>
    public double[] EpsilonOptions { get; } = new[] { 1e-4, 4e-4, 1.6e-3, 6.4e-3 };
    public Array UpsamplingOptions { get; } = Enum.GetValues(typeof(ChromaUpsampling));

    [ObservableProperty] int _lumaResolution;
    [ObservableProperty] int _chromaResolution;
    [ObservableProperty] ChromaUpsampling _upsampling;
    [ObservableProperty] int _guidedRadius;
    [ObservableProperty] double _guidedEpsilon;
    [ObservableProperty] bool _denoise;
    [ObservableProperty] string _status = "";

    public AiSettingsViewModel(ISettingsService settings)
    {
        _settings = settings;
        var ai = settings.Config.Ai;

        // Assigning the backing fields directly raises no change notifications and does not run
        // the partial change hooks during construction.
        _lumaResolution = ai.LumaResolution;
        _chromaResolution = ai.ChromaResolution;
        _upsampling = ai.Upsampling;
        _guidedRadius = ai.GuidedRadius;
        _guidedEpsilon = ai.GuidedEpsilon;
        _denoise = ai.Denoise;
    }

    // guided fields only apply to Guided.
    public bool IsGuided => Upsampling == ChromaUpsampling.Guided;
    /// <summary>
    /// `IsGuided` is computed, so it raises nothing on its own; this hook re-announces it whenever
    /// `Upsampling` changes, so the guided controls update.
    /// </summary>
    partial void OnUpsamplingChanged(ChromaUpsampling value) => OnPropertyChanged(nameof(IsGuided));

    [RelayCommand]
    private void Save()
    {
        // The shared config keeps its old values until Save runs; `Status` is set only after
        // `_settings.Save()` returns.
        var ai = _settings.Config.Ai;
        ai.LumaResolution = LumaResolution;
        ai.ChromaResolution = ChromaResolution;
        ai.Upsampling = Upsampling;
        ai.GuidedRadius = GuidedRadius;
        ai.GuidedEpsilon = GuidedEpsilon;
        ai.Denoise = Denoise;

        _settings.Save();
        Status = "Saved.";
    }
}
