/*
 * Holds the image view state for a preview session. Each session update copies the session's
 * display bitmap and its photon and lifetime arrays, then chooses among the raw, denoised and
 * fused bitmaps. In AiColor mode a fused image is rendered asynchronously through the fusion
 * service. Each render is keyed on all its inputs and skipped when nothing changed, and results
 * superseded by a later request are dropped. Both session updates and settings changes trigger
 * that render.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Dravario.FLIM;
using Dravario.UI.Utils;
using VelbeTia.Models;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

public partial class ImageViewModel : ViewModelBase
{
    private readonly IPreviewSession _session;
    private readonly IDenoiseService _denoise;
    private readonly IFusionService _fusion;
    private readonly ISettingsService _settings;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveBitmap))]
    private WriteableBitmap? _displayBitmap;
    /// <summary>
    /// Intensity comes first and lifetime second, matching DataLabel and DataUnit by index.
    /// </summary>
    [ObservableProperty] private List<Array> _data = new();
    public List<string> DataLabel { get; } = new() { "Photons", "Lifetime" };
    public List<string> DataUnit { get; } = new() { "", "ns" };

    // Denoised AI display (display only; never mutates the measured data).
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveBitmap))]
    private WriteableBitmap? _aiBitmap;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveBitmap))]
    private bool _aiEnabled;
    [ObservableProperty] private bool _aiBusy;

    // Fused color-model display bitmap.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveBitmap))]
    private WriteableBitmap? _fusedBitmap;

    // AI toggle generation guard (latest toggle wins across awaits).
    private int _aiGen;

    /// <summary>
    /// Record equality compares every render input, with Frame and Pal compared through their own
    /// Equals, so any differing field forces a new render.
    /// </summary>
    private readonly record struct FusedKey(object Frame, ImageOrientation Orient, double GLo, double GHi, double LtLo, double LtHi, int Luma, int Chroma, ChromaUpsampling Up, double Eps, int Rad, bool Den, object Pal);
    private FusedKey? _fusedKey;
    private int _fusedGen;

    public ImageViewModel(IPreviewSession session, IDenoiseService denoise, IFusionService fusion, ISettingsService settings)
    {
        _session = session;
        _denoise = denoise;
        _fusion = fusion;
        _settings = settings;
        _session.Updated += OnSessionUpdated;
        _settings.Changed += OnSettingsChanged;
    }

    public bool IsAiColor => _session.DisplayMode == DisplayMode.AiColor;
    public bool AiAvailable => _denoise.IsAvailable && _session.IntensityData is int[,] && !_session.IsBusy;

    // The bitmap the overlay & eye-dropper bind to: fused in AiColor, else raw/denoised intensity.
    public WriteableBitmap? EffectiveBitmap => IsAiColor ? FusedBitmap ?? DisplayBitmap
        : (AiEnabled && AiBitmap != null) ? AiBitmap : DisplayBitmap;

    // Ignored while the session is busy, and skipped when the fused image state is unchanged.
    private async void RecomputeAiColor()
    {
        // Nothing is queued when skipped here; a later session update or settings change has to
        // call again.
        if (!IsAiColor || _session.IsBusy) return;
        if (_session.CurrentFrame is not { } frame) return;
        var ai = _settings.Config.Ai;
        var pal = _session.Palette2D ?? Luts2D.Preview;
        var (gLo, gHi) = _session.Gate;
        var (ltLo, ltHi) = _session.LifetimeRange;
        var key = new FusedKey(frame.X, _session.Orientation, gLo, gHi, ltLo, ltHi,
            ai.LumaResolution, ai.ChromaResolution, ai.Upsampling, ai.GuidedEpsilon, ai.GuidedRadius, ai.Denoise, pal);
        // While the first render for a key is in flight FusedBitmap is still null, so an identical
        // request starts another render and the earlier result is then dropped as stale.
        if (_fusedKey is { } prev && prev == key && FusedBitmap != null) return;
        _fusedKey = key;
        int gen = ++_fusedGen;
        AiBusy = true;
        try
        {
            var bmp = await _fusion.RenderAsync(frame, ai.Clone(), _session.Orientation, (gLo, gHi), (ltLo, ltHi), pal, default);
            if (gen != _fusedGen || !IsAiColor) return;   // stale result dropped
            FusedBitmap = bmp;
        }
        catch
        {
            if (gen == _fusedGen) _fusedKey = null;       // failed: allow retry on the next change
        }
        finally { if (gen == _fusedGen) AiBusy = false; }
    }

    private void OnSettingsChanged()
    {
        if (IsAiColor) RecomputeAiColor();                // settings change nudges this while in AiColor
    }

    private void OnSessionUpdated()
    {
        DisplayBitmap = _session.DisplayBitmap;
        var i = _session.IntensityData;
        var overlayData = _session.DisplayMode == DisplayMode.Fit && _session.FitTauNsData != null ? _session.FitTauNsData : _session.LifetimeNsData;
        // If either array is missing, the previous Data pair stays in place.
        if (i != null && overlayData != null)
            Data = new List<Array> { i, overlayData };

        if (AiEnabled) AiEnabled = false;   // a fresh frame clears the denoised view
        if (IsAiColor) RecomputeAiColor();
        else if (FusedBitmap != null) { FusedBitmap = null; _fusedKey = null; }   // leaving AiColor drops the fused view
        // Both properties are computed from session state that raises no change notice of its own,
        // so they are announced here after every update.
        OnPropertyChanged(nameof(AiAvailable));
        OnPropertyChanged(nameof(EffectiveBitmap));
    }

    // ── Eye-dropper ─────────────────────────────────────────
    public int[] EyeDropperSizes { get; } = { 1, 3, 5, 10 };
    /// <summary>
    /// Defaults to 1, the smallest entry in EyeDropperSizes.
    /// </summary>
    [ObservableProperty] private int _eyeDropperEnv = 1;
    [ObservableProperty] private bool _eyeDropperEnabled = true;
}
