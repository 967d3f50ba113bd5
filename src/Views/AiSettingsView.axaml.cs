using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelbeTia.Views;

public class AiSettingsView : Window
{
    public AiSettingsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
