using Avalonia;
using Avalonia.Styling;

namespace VelbeTia;

/// <summary>
/// Switches between the Fluent light/dark palettes (actual Fluent widgets) or follows the OS.
/// </summary>
public static class ThemeApplier
{
    /// <summary>
    /// Any value other than "Light" or "Dark", including null, selects Default, which follows the
    /// OS theme.
    /// </summary>
    public static void Apply(string theme)
    {
        if (Application.Current is not { } app)
            return;

        app.RequestedThemeVariant = theme switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }
}
