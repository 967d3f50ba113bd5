/*
 * Drives the application end to end through its view models and services, taken from the
 * Ioc.Default container, on the headless Avalonia dispatcher. Each test opens a synthetic or
 * broken photon file, makes a change through a command, a settings save or a session property,
 * then waits until the session or a view model shows the outcome. Settled pairs a change with
 * waiting for Session.IsBusy to clear. Tests that change binning, rotation, display mode, the AI
 * luma resolution or the Fiji path set them back at the end, most of them in finally blocks.
 */
using System.Globalization;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.Base.Utils;
using Microsoft.Extensions.DependencyInjection;
using VelbeTia.Models;
using VelbeTia.Services;
using VelbeTia.ViewModels;
using Xunit;

namespace VelbeTia.Tests;

public class MainTests
{
    /// <summary>
    /// Resolved from Ioc.Default at each use rather than held in fields.
    /// </summary>
    private static MainViewModel Main => Ioc.Default.GetRequiredService<MainViewModel>();
    private static IPreviewSession Session => Ioc.Default.GetRequiredService<IPreviewSession>();
    private static ISettingsService Settings => Ioc.Default.GetRequiredService<ISettingsService>();
    /// <summary>
    /// ActivatorUtilities builds a new instance with constructor arguments taken from the
    /// container. FitDialogViewModel is built the same way, with the fake dialog passed in
    /// explicitly.
    /// </summary>
    private static T Create<T>() => ActivatorUtilities.CreateInstance<T>(Ioc.Default);

    /// <summary>
    /// 30 s default timeout.
    /// </summary>
    private static Task Until(Func<bool> done, int timeoutMs = 30000) => Wait.Until(done, timeoutMs);

    /// <summary>Makes a change and waits until the session's open or render it started has been published.</summary>
    private static async Task Settled(Action change)
    {
        // The change runs first, so the wait watches the busy state that the change causes.
        change();
        await Until(() => !Session.IsBusy);
    }

    private static Task Open(string path) => Settled(() => Main.OpenPath(path));

    [AvaloniaFact]
    public async Task Opening_a_file_shows_its_name_photons_and_recent_entry()
    {
        var other = SyntheticPhotons.NewFile(durationMs: 20);
        var path = SyntheticPhotons.NewFile();
        // Opening path, then other, then path again checks that the list is ordered by last use
        // and that a reopened file moves to the front rather than appearing twice.
        await Open(path);
        await Open(other);
        await Open(path);

        Assert.True(Main.IsFileOpen);
        Assert.False(Main.HasError);
        Assert.Equal("synthetic.photons", Main.FileNameShort);
        Assert.True(Session.PhotonCount > 0);
        // The count is formatted with invariant group separators ("N0"), so the status text must
        // use the same grouping.
        Assert.Contains(Session.PhotonCount.ToString("N0", CultureInfo.InvariantCulture) + " photons", Main.StatusText);
        var recent = Settings.Config.RecentFiles;
        Assert.Equal(path, recent[0]);
        Assert.Equal(other, recent[1]);
        Assert.Single(recent, path);
    }

    [AvaloniaFact]
    public async Task A_bad_file_shows_the_overlay_with_the_reason_until_dismissed()
    {
        var bad = Path.Combine(Directory.CreateTempSubdirectory("velbetia-bad").FullName, "bad.photons");
        File.WriteAllText(bad, "not a photon file");
        await Open(bad);

        Assert.True(Main.HasError);
        Assert.False(Main.IsFileOpen);
        Assert.False(string.IsNullOrEmpty(Main.ErrorMessage));
        // The overlay shows the session's own error text.
        Assert.Equal(Session.Error, Main.ErrorMessage);
        Main.DismissErrorCommand.Execute(null);
        Assert.False(Main.HasError);
    }

    [AvaloniaFact]
    public async Task Changing_binning_after_a_fit_prompts_and_discard_empties_the_cache()
    {
        var fit = Ioc.Default.GetRequiredService<IFitService>();
        await Open(SyntheticPhotons.NewFile());
        var binning = Session.Binning;
        await Settled(() => Session.Binning = 32);
        // Executed before fitting; the check after the fit expects no prompt to be pending.
        Main.KeepFitCacheCommand.Execute(null);
        Assert.NotNull(await fit.FitCurrentFrameAsync(1, 20));
        Assert.True(fit.CachedCount > 0);
        Assert.False(Main.HasFitCachePrompt);

        // With entries cached, changing binning must raise a prompt whose text includes the number
        // of cached entries.
        await Settled(() => Session.Binning = 16);
        Assert.True(Main.HasFitCachePrompt);
        Assert.Contains(fit.CachedCount.ToString(), Main.FitCachePrompt);
        // Discard answers the prompt and empties the cache.
        Main.DiscardFitCacheCommand.Execute(null);
        Assert.False(Main.HasFitCachePrompt);
        Assert.Equal(0, fit.CachedCount);
        await Settled(() => Session.Binning = binning);
    }

    /// <summary>
    /// Fake file dialog: opening returns null, and saving returns Path whatever name is suggested.
    /// Path is settable so a second export can be pointed at an unwritable place.
    /// </summary>
    private sealed class SaveTo(string path) : IFileDialogService
    {
        public string Path { get; set; } = path;
        public Task<string?> OpenPhotonFileAsync() => Task.FromResult<string?>(null);
        public Task<string?> SaveExportFileAsync(string suggestedName) => Task.FromResult<string?>(Path);
    }

    [AvaloniaFact]
    public async Task Fit_dialog_enables_export_after_a_fit_and_reports_a_failed_export()
    {
        var fit = Ioc.Default.GetRequiredService<IFitService>();
        await Open(SyntheticPhotons.NewFile());
        var binning = Session.Binning;
        fit.ClearCache();
        await Settled(() => Session.Binning = 64);
        var dialog = new SaveTo(Path.Combine(Directory.CreateTempSubdirectory("velbetia-tau").FullName, "tau.tif"));
        var vm = ActivatorUtilities.CreateInstance<FitDialogViewModel>(Ioc.Default, dialog);
        try
        {
            await vm.RunCommand.ExecuteAsync(null);
            Assert.True(vm.CanExport);
            await vm.ExportTauCommand.ExecuteAsync(null);
            Assert.Equal("Exported → " + dialog.Path, vm.Status);
            // The file must exceed 64 × 64 × 4 bytes, the size of the samples alone of a 64 × 64
            // image of 4-byte values.
            Assert.True(new FileInfo(dialog.Path) is { Exists: true, Length: > 64 * 64 * 4 });

            // The new path treats tau.tif, now an existing file, as a folder, so the export cannot
            // create it and the status must report the failure.
            dialog.Path = Path.Combine(dialog.Path, "not-a-folder", "tau.tif");
            await vm.ExportTauCommand.ExecuteAsync(null);
            Assert.StartsWith("Export failed: ", vm.Status);
        }
        finally
        {
            // Resets the display mode, the session's fit result, the fit cache and the binning
            // whether or not the asserts passed.
            Session.DisplayMode = DisplayMode.Lifetime;
            Session.SetFitResult(null!);
            fit.ClearCache();
            await Settled(() => Session.Binning = binning);
        }
    }

    [AvaloniaFact]
    public async Task Export_dialog_writes_each_format_and_asks_for_a_layer()
    {
        await Open(SyntheticPhotons.NewFile());
        var dir = Directory.CreateTempSubdirectory("velbetia-export").FullName;
        var vm = Create<ExportDialogViewModel>();
        // Each format with its output name and the files it must leave. Multi-page TIFF gives one
        // file per layer with the layer as suffix, per-frame TIFF adds the frame number f0001
        // before the suffix, and PNG writes only the named file.
        var expected = new (ExportFormat Format, string Output, string[] Files)[]
        {
            (ExportFormat.MultiPageTiff, "m.tif", ["m_intensity.tif", "m_lifetime-ns.tif", "m_composite.tif"]),
            (ExportFormat.PerFrameTiff, "p.tif", ["p_f0001_intensity.tif", "p_f0001_lifetime-ns.tif", "p_f0001_composite.tif"]),
            (ExportFormat.Png, "c.png", ["c.png"]),
        };
        foreach (var (format, output, files) in expected)
        {
            vm.Format = format;
            vm.OutputPath = Path.Combine(dir, output);
            await vm.RunCommand.ExecuteAsync(null);
            Assert.Equal($"Exported → {vm.OutputPath}", vm.Status);
            foreach (var f in files)
                Assert.True(new FileInfo(Path.Combine(dir, f)) is { Exists: true, Length: > 0 }, f);
        }

        // With every layer off the run refuses with a message; the format is still PNG from the
        // loop's last pass.
        vm.ExportIntensity = vm.ExportLifetime = vm.ExportComposite = false;
        await vm.RunCommand.ExecuteAsync(null);
        Assert.Equal("Select at least one layer.", vm.Status);
    }

    [AvaloniaFact]
    public async Task Saved_rotation_persists_and_turns_the_next_render()
    {
        await Open(SyntheticPhotons.NewFile());
        // Left half 2 ns, right half 4 ns: the split runs across columns until the image is turned.
        static (double Across, double Along) Split(float[,] tau)
        {
            // Assumes a square image: n comes from the first dimension and is used for both.
            int n = tau.GetLength(0);
            double a0 = 0, a1 = 0, b0 = 0, b1 = 0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // a0 and a1 sum the top and bottom halves of the rows; b0 and b1 sum the left
                    // and right halves of the columns.
                    if (i < n / 2) a0 += tau[i, j]; else a1 += tau[i, j];
                    if (j < n / 2) b0 += tau[i, j]; else b1 += tau[i, j];
                }
            double half = n * n / 2.0;
            // Dividing by n²/2, the pixel count of one half, turns each difference of sums into
            // the difference of the halves' mean lifetimes in ns. That is about 2 across the 2/4
            // ns boundary and near 0 the other way.
            return (Math.Abs(a1 - a0) / half, Math.Abs(b1 - b0) / half);
        }
        var vm = Create<SettingsViewModel>();
        // Starts from a saved rotation of 0 with no flips, so x runs along the columns in the
        // first render.
        vm.Rotation = 0;
        vm.FlipX = vm.FlipY = false;
        await Settled(() => vm.SaveCommand.Execute(null));
        var before = Split((float[,])Session.LifetimeNsData!);
        // Unturned, the left and right halves differ by over 1 ns and the top and bottom halves by
        // under 0.5 ns.
        Assert.True(before.Along > 1 && before.Across < 0.5);
        try
        {
            vm.Rotation = 90;
            await Settled(() => vm.SaveCommand.Execute(null));
            // The saved state file must contain "ImageRotation": 90, written with a space after
            // the colon.
            Assert.Contains("\"ImageRotation\": 90", File.ReadAllText(AppDataPaths.ForApp("VelbeTia", "state.json")));
            Assert.Equal("Saved.", vm.Status);
            var after = Split((float[,])Session.LifetimeNsData!);
            // After a 90-degree turn the difference moves to top versus bottom: ImageOrientation
            // maps x to the row (oy = x) and y to the column.
            Assert.True(after.Across > 1 && after.Along < 0.5);
        }
        finally
        {
            // Saves rotation 0 again so later renders are unturned.
            vm.Rotation = 0;
            await Settled(() => vm.SaveCommand.Execute(null));
        }
    }

    [AvaloniaFact]
    public async Task Saving_ai_settings_renders_ai_color_again()
    {
        var contrast = Ioc.Default.GetRequiredService<ContrastPanelViewModel>();
        var image = Ioc.Default.GetRequiredService<ImageViewModel>();
        await Open(SyntheticPhotons.NewFile());
        var ai = Create<AiSettingsViewModel>();
        var luma = ai.LumaResolution;
        try
        {
            contrast.DisplayMode = DisplayMode.AiColor;
            // Waits for the first AI-colour bitmap before changing anything, so first holds it and
            // the later wait can tell a new bitmap by reference.
            await Until(() => image.FusedBitmap is not null && !image.AiBusy);
            var first = image.FusedBitmap!;
            // Any luma option other than the current one, so the save has something to change.
            ai.LumaResolution = ai.LumaOptions.First(v => v != luma);
            ai.SaveCommand.Execute(null);
            // SaveCommand is not awaited; waiting for a different, finished bitmap covers the
            // render the save starts.
            await Until(() => image.FusedBitmap is not null && image.FusedBitmap != first && !image.AiBusy);
            // The fused bitmap's width must equal the chosen luma resolution.
            Assert.Equal(ai.LumaResolution, image.FusedBitmap!.PixelSize.Width);
        }
        finally
        {
            ai.LumaResolution = luma;
            ai.SaveCommand.Execute(null);
            contrast.DisplayMode = DisplayMode.Lifetime;
        }
    }

    [AvaloniaFact]
    public async Task Open_in_fiji_names_settings_when_missing_and_runs_the_executable()
    {
        await Open(SyntheticPhotons.NewFile());
        // With an empty path, opening in Fiji must fail with an error that points to Settings.
        Settings.Config.FijiExecutable = "";
        await Main.OpenInFijiCommand.ExecuteAsync(null);
        Assert.True(Main.HasError);
        Assert.Contains("Settings", Main.ErrorMessage);
        Main.DismissErrorCommand.Execute(null);

        var dir = Directory.CreateTempSubdirectory("velbetia-fiji").FullName;
        var args = Path.Combine(dir, "args.txt");
        var exe = Path.Combine(dir, "fiji");
        // The fake Fiji is a shell script that prints each argument on its own line into
        // args.txt.part, then renames it to args.txt. The file therefore appears only when
        // complete, and the wait below never reads half a file.
        File.WriteAllText(exe, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{args}.part' && mv '{args}.part' '{args}'\n");
        // The script needs sh and Unix file modes, so on Windows the test ends after the
        // empty-path check.
        if (OperatingSystem.IsWindows()) return;
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Settings.Config.FijiExecutable = exe;
        try
        {
            await Main.OpenInFijiCommand.ExecuteAsync(null);
            Assert.False(Main.HasError);
            // The command can return before the script has run; waiting for the file covers the
            // started process.
            await Until(() => File.Exists(args));
            var lines = File.ReadAllLines(args);
            Assert.Equal("-macro", lines[0]);
            // The expected arguments are -macro, a .ijm macro path, then an existing .tif that the
            // macro must open with open("…");.
            Assert.EndsWith(".ijm", lines[1]);
            Assert.EndsWith(".tif", lines[2]);
            Assert.True(File.Exists(lines[2]));
            Assert.Contains($"open(\"{lines[2]}\");", File.ReadAllText(lines[1]));
        }
        finally { Settings.Config.FijiExecutable = ""; }
    }
}
