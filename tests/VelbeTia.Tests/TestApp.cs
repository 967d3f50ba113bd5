using Avalonia;
using Avalonia.Headless;
using VelbeTia.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// One App, one session and one container for the whole run: tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelbeTia.Tests;

/// <summary>The program's own App under Avalonia's headless platform, drawing with Skia.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Never the real user's state.json: the app's data folder goes to a temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("velbetia-config").FullName);
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
