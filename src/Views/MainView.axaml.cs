/*
 * Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace VelbeTia.Views;

public partial class MainView : UserControl {
    public MainView() {
        // Loads the markup; without this call the view shows nothing.
        InitializeComponent();
    }
}
