/*
 * Forwards the contrast panel's choices to an `IPreviewSession`. Each generated change hook pushes
 * its property's new value into the session. The constructor first builds `GammaField` over the
 * `Gamma` property, then applies the environment presets, then pushes `Binning`, `Gamma` and the
 * palette explicitly. It does this because field initial values never fire the hooks.
 * `DisplayMode` and `Estimator` reach the session only once they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using VelbeTia.Models;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

/// <summary>
/// Bindable state for the contrast/binning/colormap panel.
///
/// Developer-only: the display parameters can be preset by
/// <c>PREVIEW_DISPLAYMODE</c> / <c>PREVIEW_BINNING</c> (initial load only).
/// </summary>
public partial class ContrastPanelViewModel : ViewModelBase
{
    private readonly IPreviewSession _session;

    [ObservableProperty] private DisplayMode _displayMode = DisplayMode.Lifetime;
    [ObservableProperty] private Estimator _estimator;

    [ObservableProperty] private int _binning = 8;

    [ObservableProperty] private double _gamma = 1.0;
    public NumericField GammaField { get; }

    [ObservableProperty] private bool _autoContrast = true;

    [ObservableProperty] private string _colorMap = "Preview";

    /// <summary>Enum sources for the bindable dropdowns.</summary>
    public Array DisplayModeOptions { get; } = Enum.GetValues(typeof(DisplayMode));
    public Array EstimatorOptions { get; } = Enum.GetValues(typeof(Estimator));
    public int[] BinningOptions { get; } = { 1, 2, 4, 8, 16, 32 };
    public string[] ColorMapOptions { get; } = { "Preview" };

    public ContrastPanelViewModel(IPreviewSession session)
    {
        _session = session;
        // `GammaField` reads and writes `Gamma` through these delegates, so its edits go through
        // the generated setter and `OnGammaChanged`.
        GammaField = new NumericField(
            () => Gamma,
            v => Gamma = v,
            0.05, 2, 0.1, 5.0);

        // Any positive integer is taken, even one missing from `BinningOptions`, such as "3"; an
        // unset, non-numeric or "0" value leaves 8.
        if (int.TryParse(Environment.GetEnvironmentVariable("PREVIEW_BINNING"), out var b) && b > 0)
            Binning = b;
        // The name is matched case-insensitively, so "lifetime" works; an unset or unknown value
        // leaves `Lifetime` in place.
        if (Enum.TryParse<DisplayMode>(Environment.GetEnvironmentVariable("PREVIEW_DISPLAYMODE"),
                                       true, out var dm))
            DisplayMode = dm;

        _session.Binning = Binning;
        _session.Gamma = Gamma;
        _session.Palette2D = Dravario.UI.Utils.Luts2D.Preview;
    }

    partial void OnDisplayModeChanged(DisplayMode value) => _session.DisplayMode = value;
    partial void OnEstimatorChanged(Estimator value) => _session.Estimator = value;
    partial void OnBinningChanged(int value) => _session.Binning = value;
    partial void OnGammaChanged(double value)
    {
        // `Refresh` lets the field show values set from elsewhere; `?.` skips it before
        // `GammaField` is assigned.
        GammaField?.Refresh();
        _session.Gamma = value;
    }
    /// <summary>
    /// The selected name is ignored; the palette is always `Luts2D.Preview`, the only option
    /// offered.
    /// </summary>
    partial void OnColorMapChanged(string value) => _session.Palette2D = Dravario.UI.Utils.Luts2D.Preview;
}
