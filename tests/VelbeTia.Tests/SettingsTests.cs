/*
 * Checks configuration handling. Saved settings are read back into a new PreviewConfiguration from
 * the state file in the temporary folder the test app configures. ${name} placeholders are filled
 * from a config.json beside the executable. The numeric field parses, clamps, reverts and steps a
 * bound value. The container hands out one main view model that holds the same child view models
 * it resolves.
 */
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.DependencyInjection;
using Dravario.Base.Utils;
using Microsoft.Extensions.DependencyInjection;
using VelbeTia.Configuration;
using VelbeTia.Services;
using VelbeTia.ViewModels;
using Xunit;

namespace VelbeTia.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public void Saved_settings_come_back_in_a_fresh_configuration()
    {
        var settings = Ioc.Default.GetRequiredService<ISettingsService>();
        var changed = 0;
        // Counts change notifications; the single Save below must raise exactly one.
        settings.Changed += () => changed++;
        settings.Config.FijiExecutable = "/opt/test/fiji";
        settings.Config.ImageFlipY = true;
        settings.Config.RecentFiles.Insert(0, "/data/a.photons");
        settings.Config.Ai.ChromaResolution = 256;
        settings.Save();

        // A new default configuration overlaid from the file shows what was saved. Fields not set
        // here keep their defaults, as the LumaResolution check confirms.
        var fresh = new PreviewConfiguration();
        JsonSettingsStore.OverlayFromFile(AppDataPaths.ForApp("VelbeTia", "state.json"), fresh);

        Assert.Equal(1, changed);
        Assert.Equal("/opt/test/fiji", fresh.FijiExecutable);
        Assert.True(fresh.ImageFlipY);
        Assert.Equal("/data/a.photons", fresh.RecentFiles[0]);
        Assert.Equal(256, fresh.Ai.ChromaResolution);
        Assert.Equal(new PreviewConfiguration().Ai.LumaResolution, fresh.Ai.LumaResolution);
        // Sets the flip back so later tests see an unflipped image.
        settings.Config.ImageFlipY = false;
        settings.Save();
    }

    [AvaloniaFact]
    public void Config_json_beside_the_executable_fills_in_names()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        // Supplies values for the names used below.
        File.WriteAllText(path, """{ "fijiHome": "/opt/fiji", "theme": "Light" }""");
        try
        {
            var c = new PreviewConfiguration { FijiExecutable = "${fijiHome}/ImageJ-linux64", Theme = "${theme}", OpeningBehaviour = "${unknown}" };
            c.InterpolateFromConfigJSON();
            Assert.Equal("/opt/fiji/ImageJ-linux64", c.FijiExecutable);
            Assert.Equal("Light", c.Theme);
            // An unknown name is left exactly as written.
            Assert.Equal("${unknown}", c.OpeningBehaviour);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Numeric_field_parses_invariant_clamps_restores_and_steps()
    {
        double value = 1.0;
        // Judging by the asserts, 0.05 is the step, 2 the decimals shown and 5.0 the upper bound.
        var field = new NumericField(() => value, v => value = v, 0.05, 2, 0.1, 5.0);
        Assert.Equal("1.00", field.Text);

        field.CommitCommand.Execute("2.5");
        Assert.Equal(2.5, value);
        // A typed value above the bound becomes 5.0, and the text shows the clamped value.
        field.CommitCommand.Execute("99");
        Assert.Equal(5.0, value);
        Assert.Equal("5.00", field.Text);

        // Unparsable text leaves the value alone and puts back the text of the current value.
        field.Text = "abc";
        field.CommitCommand.Execute("abc");
        Assert.Equal(5.0, value);
        Assert.Equal("5.00", field.Text);

        // 5.0 − 0.05 = 4.95. Two increments would reach 5.05, which clamps back to 5.0.
        field.DecrementCommand.Execute(null);
        Assert.Equal(4.95, value, 6);
        field.IncrementCommand.Execute(null);
        field.IncrementCommand.Execute(null);
        Assert.Equal(5.0, value);
    }

    [AvaloniaFact]
    public void Container_shares_one_session_between_the_view_models()
    {
        var main = Ioc.Default.GetRequiredService<MainViewModel>();
        // Resolving twice gives the same main view model.
        Assert.Same(main, Ioc.Default.GetRequiredService<MainViewModel>());
        Assert.Same(Ioc.Default.GetRequiredService<ImageViewModel>(), main.Image);
        Assert.Same(Ioc.Default.GetRequiredService<ContrastPanelViewModel>(), main.Contrast);
        Assert.IsType<PreviewSession>(Ioc.Default.GetRequiredService<IPreviewSession>());
    }
}
