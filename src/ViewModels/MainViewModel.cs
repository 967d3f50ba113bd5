using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

/// <summary>
/// The main window's state: file opening, status line, error and fit-cache prompts, and the
/// commands that open the dialogs.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    private readonly IPreviewSession _session;
    private readonly ISettingsService _settings;
    private readonly IFitService _fit;
    private readonly IFijiService _fiji;
    private readonly IFileDialogService _dialog;
    private readonly IServiceProvider _services;
    private string _lastError = "";

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isFileOpen;
    [ObservableProperty] private string _fileNameShort = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorMessage = "";
    [ObservableProperty] private bool _hasFitCachePrompt;
    [ObservableProperty] private string _fitCachePrompt = "";

    public ImageViewModel Image { get; }
    public TimelineViewModel Timeline { get; }
    public ContrastPanelViewModel Contrast { get; }
    public RoiPlotViewModel IntensityContrast { get; }
    public RoiPlotViewModel Decay { get; }
    public RoiPlotViewModel Lifetime { get; }

    public MainViewModel(IPreviewSession session, ISettingsService settings, IFitService fit, IFijiService fiji,
                         IFileDialogService dialog, IFrameManager frames, ImageViewModel image,
                         ContrastPanelViewModel contrast, IServiceProvider services)
    {
        _session = session;
        _settings = settings;
        _fit = fit;
        _fiji = fiji;
        _dialog = dialog;
        _services = services;
        Image = image;
        Contrast = contrast;
        Timeline = new TimelineViewModel(session, frames);
        IntensityContrast = new RoiPlotViewModel(session, RoiKind.Intensity);
        Decay = new RoiPlotViewModel(session, RoiKind.Decay);
        Lifetime = new RoiPlotViewModel(session, RoiKind.Lifetime);

        // The panel's AutoContrast switch drives the three histograms.
        HandOnAutoContrast();
        Contrast.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ContrastPanelViewModel.AutoContrast))
                HandOnAutoContrast();
        };
        _session.Updated += OnUpdated;
        _fit.CacheStale += count =>
        {
            FitCachePrompt = $"{count} cached fit frame(s) were made with another binning, file or frame duration. Keep them, or discard the fit cache?";
            HasFitCachePrompt = true;
        };
    }

    private void HandOnAutoContrast() =>
        IntensityContrast.AutoContrast = Decay.AutoContrast = Lifetime.AutoContrast = Contrast.AutoContrast;

    public void OpenPath(string path)
    {
        var recent = _settings.Config.RecentFiles;
        recent.Remove(path);
        recent.Insert(0, path);
        // Forgetting the last error shows it again when the same bad file is opened again.
        _lastError = "";
        HasError = false;
        _session.FileName = path;
        OnUpdated();
    }

    private void OnUpdated()
    {
        IsBusy = _session.IsBusy;
        var error = _session.Error ?? "";
        if (error != _lastError)
        {
            _lastError = error;
            ErrorMessage = error;
            HasError = error.Length > 0;
        }
        IsFileOpen = error.Length == 0 && _session.CurrentFrame is not null;
        if (!string.IsNullOrEmpty(_session.FileName))
            FileNameShort = Path.GetFileName(_session.FileName);
        if (!IsFileOpen)
        {
            StatusText = "";
            return;
        }
        var length = _session.FileDuration.TotalSeconds;
        var from = _session.Offset.TotalSeconds;
        var to = Math.Min(length, from + _session.Duration.TotalSeconds);
        StatusText = FormattableString.Invariant(
            $"{_session.PhotonCount:N0} photons · {from:0.###}–{to:0.###} s of {length:0.###} s");
    }

    [RelayCommand]
    private void FileDropped(string? path)
    {
        if (!string.IsNullOrEmpty(path))
            OpenPath(path);
    }

    [RelayCommand]
    private async Task OpenFile()
    {
        var path = await _dialog.OpenPhotonFileAsync();
        if (!string.IsNullOrEmpty(path))
            OpenPath(path);
    }

    [RelayCommand]
    private async Task OpenInFiji()
    {
        try
        {
            await _fiji.OpenInFijiAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            HasError = true;
        }
    }

    [RelayCommand] private void ExportData() => ShowDialog<ExportDialogViewModel>();
    [RelayCommand] private void FitLifetime() => ShowDialog<FitDialogViewModel>();
    [RelayCommand] private void AiSettings() => ShowDialog<AiSettingsViewModel>();
    [RelayCommand] private void Settings() => ShowDialog<SettingsViewModel>();

    [RelayCommand] private void DismissError() => HasError = false;
    [RelayCommand] private void KeepFitCache() => HasFitCachePrompt = false;

    [RelayCommand]
    private void DiscardFitCache()
    {
        _fit.ClearCache();
        HasFitCachePrompt = false;
    }

    /// <summary>Builds the dialog's view model from the container and shows its window over the main window.</summary>
    private void ShowDialog<T>() where T : ViewModelBase
    {
        var vm = ActivatorUtilities.CreateInstance<T>(_services);
        if (new ViewLocator().Build(vm) is not Window window)
            return;
        window.DataContext = vm;
        var owner = (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is null) window.Show();
        else window.Show(owner);
    }
}
