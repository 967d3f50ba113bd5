/*
 * Handles the AI toggle by denoising the session's integer intensity grid and rendering it with
 * the session palette and scale. A generation counter ensures that only the latest toggle stores a
 * bitmap or clears the busy flag.
 */
using System;
using Avalonia.Media.Imaging;
using Dravario.FLIM;
using VelbeTia.Models;
using VelbeTia.Services;

namespace VelbeTia.ViewModels;

public partial class ImageViewModel
{
    // Toggle OFF clears the denoised layer; toggle ON denoises the measured intensity for display.
    async partial void OnAiEnabledChanged(bool value)
    {
        // Bumping the generation before branching means that switching off also invalidates a
        // denoise still in flight, so its late result is ignored.
        int gen = ++_aiGen;
        if (!value)
        {
            AiBitmap = null;
            AiBusy = false;
            return;
        }
        if (_session.IntensityData is not int[,] intensity)
        {
            // Resetting the property re-enters this handler with false, which bumps the generation
            // again and clears the bitmap.
            AiEnabled = false;
            return;
        }
        AiBusy = true;
        try
        {
            float[,] smoothed = await _denoise.DenoiseAsync(intensity, default);
            if (gen != _aiGen) return;   // superseded by a newer toggle
            bool logScale = _session.Scale == IntensityScale.Log;
            // Sqrt scale becomes gamma 0.5. Log scale passes the session gamma plus the log flag.
            double gamma = _session.Scale == IntensityScale.Sqrt ? 0.5 : _session.Gamma;
            AiBitmap = DenoiseImageRenderer.Render(smoothed, _session.Palette, gamma, logScale);
        }
        catch
        {
            if (gen == _aiGen) AiEnabled = false;
        }
        finally { if (gen == _aiGen) AiBusy = false; }
    }
}
