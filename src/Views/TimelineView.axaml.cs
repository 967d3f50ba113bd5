/*
 * A user control whose constructor only loads its Avalonia markup, adding no behavior of its own.
 */
using Dravario.FLIM;
using Dravario.UI.Controls;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using VelbeTia.ViewModels;

namespace VelbeTia.Views;

public partial class TimelineView : UserControl
{
    public TimelineView()
    {
        // Named controls from the markup are not available until this generated call returns.
        InitializeComponent();
    }
}
