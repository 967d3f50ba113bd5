/*
 * Backs an export dialog: three checkboxes pick the layers, which are combined with scope, format,
 * range and output path into an ExportRequest that Run passes to the export service. Browse and
 * Run both ask the file dialog for a save path and suggest a file name based on the chosen format.
 * While Run awaits the export, it keeps a CancellationTokenSource in _cts so that Cancel can
 * signal it. When Run finishes, it clears that field and IsExporting. The range bounds are edited
 * through NumericField wrappers that write back rounded integers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelbeTia.Models;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

/// <summary>
/// State and behavior of the export dialog: layer/range/format choices, browse,
/// and running the export with progress + cancel.
/// </summary>
public partial class ExportDialogViewModel : ViewModelBase
{
    private readonly IExportService _export;
    private readonly IFileDialogService _dialog;

    /// <summary>
    /// Non-null only while Run is exporting; Cancel does nothing when it is null.
    /// </summary>
    private CancellationTokenSource? _cts;

    [ObservableProperty] private bool _exportIntensity = true;
    [ObservableProperty] private bool _exportLifetime = true;
    [ObservableProperty] private bool _exportComposite = true;

    public Array ScopeOptions { get; } = Enum.GetValues(typeof(ExportScope));
    public Array FormatOptions { get; } = Enum.GetValues(typeof(ExportFormat));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRange))]
    private ExportScope _scope;

    [ObservableProperty] private ExportFormat _format;
    [ObservableProperty] private int _rangeStart = 1;
    [ObservableProperty] private int _rangeEnd = 1;
    [ObservableProperty] private string _outputPath = "";
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _isExporting;
    [ObservableProperty] private string _status = "";

    public ExportDialogViewModel(IExportService export, IFileDialogService dialog)
    {
        _export = export;
        _dialog = dialog;
        // The setter rounds with Math.Round's default banker's rounding, so 2.5 becomes 2 and 3.5
        // becomes 4.
        RangeStartField = new NumericField(() => RangeStart,
            v => RangeStart = (int)Math.Round(v), 1, 0, 1, double.MaxValue);
        RangeEndField = new NumericField(() => RangeEnd,
            v => RangeEnd = (int)Math.Round(v), 1, 0, 1, double.MaxValue);
    }

    public NumericField RangeStartField { get; }
    public NumericField RangeEndField { get; }

    /// <summary>
    /// Refreshes the wrapper so it picks up values set through the property rather than through the
    /// wrapper itself.
    /// </summary>
    partial void OnRangeStartChanged(int value) => RangeStartField?.Refresh();
    partial void OnRangeEndChanged(int value) => RangeEndField?.Refresh();

    public bool IsRange => Scope == ExportScope.Range;

    /// <summary>
    /// Each checked box ORs in its flag: all three checked gives Intensity | LifetimeNs |
    /// Composite, and none checked gives 0.
    /// </summary>
    private ExportLayers SelectedLayers() =>
        (ExportIntensity ? ExportLayers.Intensity : 0)
      | (ExportLifetime ? ExportLayers.LifetimeNs : 0)
      | (ExportComposite ? ExportLayers.Composite : 0);

    /// <summary>
    /// Only Png gets the .png name; every other format gets .tif.
    /// </summary>
    private string SuggestedName() =>
        Format == ExportFormat.Png ? "preview.png" : "preview.tif";

    [RelayCommand]
    private async Task Browse()
    {
        var path = await _dialog.SaveExportFileAsync(SuggestedName());
        if (!string.IsNullOrEmpty(path)) OutputPath = path;
    }

    [RelayCommand]
    private async Task Run()
    {
        var layers = SelectedLayers();
        if (layers == ExportLayers.None)
        {
            Status = "Select at least one layer.";
            return;
        }

        // With no path set yet, the dialog opens; a dismissed dialog returning null or empty ends
        // Run before any export state changes.
        if (string.IsNullOrWhiteSpace(OutputPath))
        {
            var path = await _dialog.SaveExportFileAsync(SuggestedName());
            if (string.IsNullOrEmpty(path)) return;
            OutputPath = path;
        }

        // Assigned before the await so that a Cancel issued during the export reaches this source.
        _cts = new CancellationTokenSource();
        IsExporting = true;
        Progress = 0;
        Status = "Exporting…";
        try
        {
            // Progress<T> captures the synchronization context current at construction, so
            // Progress is updated on the context that called Run.
            var progress = new Progress<double>(v => Progress = v);
            await _export.ExportAsync(new ExportRequest
            {
                Layers = layers,
                Scope = Scope,
                Format = Format,
                OutputPath = OutputPath,
                RangeStart = RangeStart,
                RangeEnd = RangeEnd,
            }, progress, _cts.Token);
            Status = $"Exported → {OutputPath}";
        }
        catch (OperationCanceledException)
        {
            // Caught before the general handler because OperationCanceledException also derives
            // from Exception.
            Status = "Cancelled.";
        }
        catch (Exception ex)
        {
            Status = $"Failed: {ex.Message}";
        }
        finally
        {
            // Runs after success, cancellation and failure alike, so the dialog always leaves the
            // exporting state.
            IsExporting = false;
            _cts = null;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Only signals the token; Run reports "Cancelled." once the service throws on it.
        _cts?.Cancel();
    }
}
