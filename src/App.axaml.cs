using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Dravario.FLIM;
using VelbeTia.Configuration;
using VelbeTia.Services;
using VelbeTia.ViewModels;
using VelbeTia.Views;

namespace VelbeTia;

/// <summary>
/// Application entry that builds the service container, restores state, applies the saved theme and
/// orientation, and opens the first file before the main window shows.
/// </summary>
public class App : Application
{
    // Persistent settings live in AppData, not next to the configuration.
    private static readonly string _statePath = Dravario.Base.Utils.AppDataPaths.ForApp("VelbeTia", "state.json");

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void RegisterServices()
    {
        base.RegisterServices();

        var configuration = new PreviewConfiguration();
        // Saved state is overlaid onto the defaults before interpolation, so the interpolation
        // step sees the user's values rather than only the defaults.
        Dravario.Base.Utils.JsonSettingsStore.OverlayFromFile(_statePath, configuration);

        configuration.InterpolateFromConfigJSON();

        // Every service is a singleton, so the view models and the session they share are the same
        // instances for the whole run.
        Ioc.Default.ConfigureServices(new ServiceCollection()
            .AddSingleton(configuration)
            .AddSingleton<ISettingsService, SettingsService>()
            .AddSingleton<IPreviewSession, PreviewSession>()
            .AddSingleton<IFrameManager, FrameManager>()
            .AddSingleton<IExportService, ExportService>()
            .AddSingleton<IFijiService, FijiService>()
            .AddSingleton<IFitService, FitService>()
            .AddSingleton<IDenoiseService, DenoiseService>()
            .AddSingleton<IFusionService, FusionService>()
            .AddSingleton<IFileDialogService, FileDialogService>()
            .AddSingleton<ImageViewModel>()
            .AddSingleton<ContrastPanelViewModel>()
            .AddSingleton<MainViewModel>()
            .BuildServiceProvider());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        DisableAvaloniaDataAnnotationValidation();

        // Apply the theme early so the window is created with it (no palette flash).
        ThemeApplier.Apply(Ioc.Default.GetRequiredService<ISettingsService>().Config.Theme);
        // The orientation is set on the session before any file is opened, so the first frame is
        // already shown rotated and flipped.
        Ioc.Default.GetRequiredService<IPreviewSession>().Orientation =
            new ImageOrientation(Ioc.Default.GetRequiredService<ISettingsService>().Config.ImageRotation,
                                 Ioc.Default.GetRequiredService<ISettingsService>().Config.ImageFlipX,
                                 Ioc.Default.GetRequiredService<ISettingsService>().Config.ImageFlipY);

        var viewModel = Ioc.Default.GetRequiredService<MainViewModel>();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel
            };

            // A specific file passed on the command line wins, then the opening behaviour.
            var path = desktop.Args?.FirstOrDefault(File.Exists);
            if (path is null)
            {
                var startup = Ioc.Default.GetRequiredService<ISettingsService>().Config;

                if (startup.OpeningBehaviour == "openLast")
                    path = startup.RecentFiles.FirstOrDefault(File.Exists);
            }

            if (path is not null)
                viewModel.OpenPath(path);

            MaybeStartScreenshot(desktop.MainWindow);

            // Settings are only saved on exit in the desktop lifetime; the single-view branch
            // never subscribes to this handler.
            desktop.Exit += OnExit;
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
        {
            singleView.MainView = new MainView
            {
                DataContext = viewModel
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnExit(object? sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        // Any failure while saving is swallowed so it cannot stop the application from closing.
        try { Ioc.Default.GetRequiredService<ISettingsService>().Save(); } catch { }
    }

    // Self-test capture: PREVIEW_SHOT_PNG + PREVIEW_SHOT_SIZE (e.g. "2560x1440")
    // renders the fully laid-out window at that size once the canvas has content
    // and everything has had time to resize and re-render, so even design work can
    // be verified without the real screen. PREVIEW_SHOT_EXIT=1 then closes the app.
    private static void MaybeStartScreenshot(Window window)
    {
        var shotPath = Environment.GetEnvironmentVariable("PREVIEW_SHOT_PNG");

        if (string.IsNullOrEmpty(shotPath) || window is null)
            return;

        // The WM may clamp an oversized window to the screen.
        var width = 2400;
        var height = 1400;
        var size = Environment.GetEnvironmentVariable("PREVIEW_SHOT_SIZE");

        if (!string.IsNullOrEmpty(size))
        {
            var parts = size.Split('x', 'X');

            // Malformed or non-positive sizes such as "0x900" or "abc" leave the 2400x1400 default
            // in place.
            if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h) && w > 0 && h > 0)
            {
                width = w;
                height = h;
            }
        }

        window.Width = width;
        window.Height = height;

        var session = Ioc.Default.GetRequiredService<IPreviewSession>();
        var captured = false;
        Action? handler = null;
        // A missing, unparsable or non-positive delay falls back to 700 ms between the trigger and
        // the capture.
        var delayMs = int.TryParse(Environment.GetEnvironmentVariable("PREVIEW_SHOT_DELAY_MS"), out var d) && d > 0 ? d : 700;

        // DisplayBitmap can first appear while the window is still tiny (or in the
        // WM's initial layout bursts), so wait for the image, then let every resize
        // and re-render settle before capturing.
        void Capture()
        {
            // Both the update handler and the fallback timer call this, and the flag makes sure
            // only the first call schedules a capture.
            if (captured)
                return;

            captured = true;

            if (handler is not null)
                session.Updated -= handler;

            DispatcherTimer.RunOnce(() => CaptureWindow(window, shotPath), TimeSpan.FromMilliseconds(delayMs));
        }

        handler = () =>
        {
            if (captured)
                return;

            // Proceed when there is an image or a definitive error; keep waiting
            // while the frame is still being loaded.
            if (session.DisplayBitmap is null && string.IsNullOrEmpty(session.Error))
                return;

            // An image may still be on screen while a new load runs; waiting for the load to
            // finish avoids capturing a stale frame, unless an error is already set.
            if (session.IsBusy && string.IsNullOrEmpty(session.Error))
                return;

            Capture();
        };

        session.Updated += handler;

        // Fallback: capture whatever is there after a while.
        DispatcherTimer.RunOnce(Capture, TimeSpan.FromMilliseconds(1800));
    }

    private static void CaptureWindow(Window window, string path)
    {
        try
        {
            // The client size is rounded up and clamped to at least 1 pixel, because a zero-sized
            // bitmap cannot be created before layout, e.g. 1279.5 becomes 1280.
            var pw = Math.Max(1, (int)Math.Ceiling(window.ClientSize.Width));
            var ph = Math.Max(1, (int)Math.Ceiling(window.ClientSize.Height));
            using var bmp = new RenderTargetBitmap(new PixelSize(pw, ph), new Avalonia.Vector(96, 96));
            bmp.Render(window);
            bmp.Save(path);
            Console.Error.WriteLine($"[preview] shot saved {path} ({pw}x{ph})");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[preview] shot failed: " + ex.Message);
        }

        // The exit happens even when the capture failed, so an automated run always ends.
        if (Environment.GetEnvironmentVariable("PREVIEW_SHOT_EXIT") == "1")
            Environment.Exit(0);
    }

    /// <summary>
    /// Removes Avalonia's data-annotation validator from bindings, so validation attributes are not
    /// also reported through it.
    /// </summary>
    private static void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }
}
