/*
 * Avalonia user control whose code-behind only builds its markup-defined content when constructed.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Dravario.UI.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace VelbeTia.Views
{
    public partial class ImageView : UserControl
    {
        public ImageView()
        {
            // Creates the child controls declared in the paired markup; without this call the
            // control stays empty.
            InitializeComponent();
        }
    }
}
