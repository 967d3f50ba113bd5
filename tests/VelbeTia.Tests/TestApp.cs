using Avalonia;
using System.Diagnostics;
using Avalonia.Headless;
using Avalonia.Threading;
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

public static class Wait
{
    /// <summary>Runs the UI jobs until <paramref name="done"/> holds; fails after the timeout.</summary>
    public static async Task Until(Func<bool> done, int timeoutMs = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.ElapsedMilliseconds < timeoutMs, "timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
    }
}
