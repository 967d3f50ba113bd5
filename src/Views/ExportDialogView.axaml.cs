using Avalonia.Controls;

namespace VelbeTia.Views;

/// <summary>
/// Export dialog window; state and commands come from ExportDialogViewModel.
/// </summary>
public partial class ExportDialogView : Window
{
    public ExportDialogView()
    {
        InitializeComponent();
    }
}
