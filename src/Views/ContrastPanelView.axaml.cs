/*
 * Code-behind for an Avalonia user control whose constructor loads its AXAML-defined layout
 * through InitializeComponent.
 */
using Avalonia.Controls;

namespace VelbeTia.Views;

public partial class ContrastPanelView : UserControl
{
    public ContrastPanelView()
    {
        InitializeComponent();
    }
}
