/*
 * Drives the program's MainView in a headless window with mouse, keyboard and drag-and-drop input,
 * then checks the shared session and view models. Show opens a new synthetic file and waits for a
 * settled session update, since the panels appear only with a file open. Pointer positions are
 * computed from control bounds and from the plot's or bitmap's own mapping, so a wrong coordinate
 * transform lands on a different value and fails. Every test closes its window.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using VelbeTia.Models;
using VelbeTia.Services;
using VelbeTia.ViewModels;
using VelbeTia.Views;
using Xunit;

namespace VelbeTia.Tests;

/// <summary>The program's views driven by headless mouse and keyboard input.</summary>
public class UiTests
{
    private static MainViewModel Main => Ioc.Default.GetRequiredService<MainViewModel>();
    private static IPreviewSession Session => Ioc.Default.GetRequiredService<IPreviewSession>();

    private static Task Until(Func<bool> done, int timeoutMs = 30000) => Wait.Until(done, timeoutMs);

    /// <summary>Runs a change and waits for the session's next settled update.</summary>
    private static async Task Settled(Action change)
    {
        // Subscribes before making the change so that a fast update is not missed. It requires an
        // update after the change, not just an idle session, which would already hold beforehand.
        var updates = 0;
        Action counter = () => updates++;
        Session.Updated += counter;
        try
        {
            change();
            await Until(() => updates > 0 && !Session.IsBusy);
        }
        finally { Session.Updated -= counter; }
    }

    /// <summary>The main view in a window, with a file open (the panels show only then).</summary>
    private static async Task<Window> Show()
    {
        var w = new Window { Width = 1600, Height = 1000, Content = new MainView { DataContext = Main } };
        w.Show();
        await Settled(() => Main.OpenPath(SyntheticPhotons.NewFile()));
        return w;
    }

    private static T Find<T>(Window w, Func<T, bool> where) where T : Visual =>
        w.GetVisualDescendants().OfType<T>().First(where);

    /// <summary>
    /// Converts the control's centre into window coordinates, which is what the headless mouse
    /// calls take.
    /// </summary>
    private static Point Center(Window w, Visual v) => v.TranslatePoint(new Point(v.Bounds.Width / 2, v.Bounds.Height / 2), w)!.Value;

    private static void Click(Window w, Point p)
    {
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
        // Runs the handlers the click queued, so the assertions see their effect.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Dragging_the_decay_band_commits_a_new_gate()
    {
        // Turned off before opening the file.
        Main.Contrast.AutoContrast = false;   // an automatic window would snap the band back
        var w = await Show();
        var decay = Main.Decay;
        var plot = Find<TwoDPlot>(w, p => p.DataContext == decay);
        var before = Session.Gate;
        // The plot and the decay fields work in ns, while the session gate is in channels, so
        // values are converted by this factor.
        double ns = Session.NsPerChannel;

        // The band's middle, mapped through the plot's X view (the area starts after the Y axis).
        var xr = decay.XRange;
        double areaW = plot.Bounds.Width - plot.YAxisWidth;
        // Worked example: an X range of 0..10, a band of 2..4 (middle 3), an area 400 wide and a
        // 50-pixel axis give 50 + 0.3 × 400 = 170.
        double px = plot.YAxisWidth + ((decay.Min + decay.Max) / 2 - xr.Min) / (xr.Max - xr.Min) * areaW;
        var start = plot.TranslatePoint(new Point(px, plot.Bounds.Height / 2), w)!.Value;
        w.MouseDown(start, MouseButton.Left);
        // Drags 30 pixels right with the left button held.
        w.MouseMove(start + new Point(30, 0), RawInputModifiers.LeftMouseButton);
        Dispatcher.UIThread.RunJobs();
        Assert.True(decay.Min > before.Min * ns + 1e-9);   // the fields follow the drag...
        Assert.Equal(before, Session.Gate);                // ...but the session waits for the release

        await Settled(() => w.MouseUp(start + new Point(30, 0), MouseButton.Left));
        Assert.True(Session.Gate.Min > before.Min && Session.Gate.Max > before.Max);
        // After the release, the gate in channels is the fields' ns values divided by ns per
        // channel.
        Assert.Equal(decay.Min / ns, Session.Gate.Min, 9);
        Assert.Equal(decay.Max / ns, Session.Gate.Max, 9);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Typed_gamma_is_clamped_and_the_wheel_steps_it()
    {
        var w = await Show();
        var box = Find<CommandTextBox>(w, b => b.DataContext == Main.Contrast);
        box.Focus();
        box.SelectAll();
        // SelectAll makes the typed 9 replace the existing text rather than add to it.
        w.KeyTextInput("9");
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        // 9 is above the upper bound, so the field, the session and the text all show 5.
        Assert.Equal(5.0, Main.Contrast.Gamma);   // 0.1 .. 5
        Assert.Equal(5.0, Session.Gamma);
        Assert.Equal("5.00", box.Text);

        // One wheel notch down followed by one Down key together take 5.00 to 4.90.
        w.MouseWheel(Center(w, box), new Vector(0, -1));
        w.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(4.9, Main.Contrast.Gamma, 9);
        Assert.Equal("4.90", box.Text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task Choosing_a_display_mode_segment_sets_the_session_mode()
    {
        var w = await Show();
        var seg = Find<SegmentedControl>(w, s => s.ItemsSource == Main.Contrast.DisplayModeOptions);
        // Finds the segment's toggle whose content is the mode's name.
        ToggleButton Button(DisplayMode m) => seg.GetVisualDescendants().OfType<ToggleButton>().Single(b => Equals(b.Content, m.ToString()));

        Click(w, Center(w, Button(DisplayMode.Intensity)));
        Assert.Equal(DisplayMode.Intensity, Session.DisplayMode);
        Click(w, Center(w, Button(DisplayMode.Lifetime)));
        Assert.Equal(DisplayMode.Lifetime, Session.DisplayMode);
        // Only the chosen segment stays checked.
        Assert.Equal([false, true], new[] { DisplayMode.Intensity, DisplayMode.Lifetime }.Select(m => Button(m).IsChecked == true));
        w.Close();
    }

    [AvaloniaFact]
    public async Task Eyedropper_reports_the_photons_of_the_pixel_under_the_cursor()
    {
        var w = await Show();
        // Switches between 32 and 16 so the binning always changes and Settled has an update to
        // wait for.
        await Settled(() => Main.Contrast.Binning = Main.Contrast.Binning == 32 ? 16 : 32);
        Main.Image.EyeDropperEnabled = true;
        Main.Image.EyeDropperEnv = 1;
        Dispatcher.UIThread.RunJobs();
        var counts = (int[,])Session.IntensityData!;
        var lifetime = (float[,])Session.LifetimeNsData!;
        var presenter = Find<BitmapPresenter>(w, _ => true);

        // The brightest pixel, so a wrong row/column mapping reads another value.
        int rows = counts.GetLength(0), cols = counts.GetLength(1), best = 0;
        // best is a flat index: i / cols is the row and i % cols the column.
        for (int i = 1; i < counts.Length; i++)
            if (counts[i / cols, i % cols] > counts[best / cols, best % cols]) best = i;
        int r = best / cols, c = best % cols;
        // The bitmap is scaled uniformly and centred.
        var size = presenter.DataBitmap!.Size;
        // Uniform fit and centring: bounds of 800×600 and a 128×128 bitmap give s = 600 / 128 =
        // 4.6875, x0 = (800 − 600) / 2 = 100 and y0 = 0.
        double s = Math.Min(presenter.Bounds.Width / size.Width, presenter.Bounds.Height / size.Height);
        double x0 = (presenter.Bounds.Width - size.Width * s) / 2, y0 = (presenter.Bounds.Height - size.Height * s) / 2;
        // Points at the centre of cell (r, c) within the scaled bitmap.
        var at = presenter.TranslatePoint(new Point(x0 + (c + 0.5) / cols * size.Width * s, y0 + (r + 0.5) / rows * size.Height * s), w)!.Value;
        w.MouseMove(at);
        Dispatcher.UIThread.RunJobs();

        // The eyedropper's readout is a TextBlock inside the presenter.
        var text = Find<TextBlock>(w, t => t.FindAncestorOfType<BitmapPresenter>() == presenter).Text;
        Assert.Contains($"Photons: {counts[r, c]}", text);
        // Expected lifetime formatted with "0.##" in the invariant culture.
        Assert.Contains($"Lifetime: {lifetime[r, c].ToString("0.##", CultureInfo.InvariantCulture)} ns", text);
        w.Close();
    }

    [AvaloniaFact]
    public async Task A_file_dropped_on_the_window_opens()
    {
        var w = await Show();
        // A 30 ms file, a different file from the one Show opened, so the test can tell that the
        // drop took effect.
        var path = SyntheticPhotons.NewFile(durationMs: 30);
        var file = await w.StorageProvider.TryGetFileFromPathAsync(path);
        Assert.NotNull(file);
        var item = new DataTransferItem();
        item.SetFile(file);
        var data = new DataTransfer();
        data.Add(item);
        var p = new Point(800, 500);
        // Enter and Over come first, followed by the drop, in the order of a real drag.
        w.DragDrop(p, RawDragEventType.DragEnter, data, DragDropEffects.Copy);
        w.DragDrop(p, RawDragEventType.DragOver, data, DragDropEffects.Copy);
        await Settled(() => w.DragDrop(p, RawDragEventType.Drop, data, DragDropEffects.Copy));
        Assert.Equal(path, Session.FileName);
        Assert.True(Main.IsFileOpen);
        w.Close();
    }
}
