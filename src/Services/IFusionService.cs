/*
 * Renders a frame's data into a nullable bitmap, using AI settings, orientation, gate and lifetime
 * ranges and a 2D colour palette, with cancellation.
 */
using Dravario.FLIM;
using VelbeTia.Models;
using Dravario.UI.Utils;
using Avalonia.Media.Imaging;
namespace VelbeTia.Services;

/// <summary>
/// Optional AI colour renderer for a frame.
/// </summary>
public interface IFusionService
{
    Task<WriteableBitmap?> RenderAsync(
        FrameData frame,
        AiSettings settings,
        ImageOrientation orientation,
       (double Min, double Max) gate,
       (double Min, double Max) lifetimeRange,
        Color[,] palette,
        CancellationToken ct = default);
}
