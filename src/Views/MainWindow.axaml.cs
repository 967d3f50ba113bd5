using Avalonia.Controls;

namespace VelbeTia.Views;

/// <summary>
/// The desktop window; MainView inside it takes the window's DataContext.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
