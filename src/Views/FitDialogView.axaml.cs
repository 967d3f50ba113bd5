/*
 * Avalonia window whose contents come from its paired XAML markup at construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelbeTia.Views;

public class FitDialogView : Window
{
    public FitDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds this window's controls from the matching XAML at runtime.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
