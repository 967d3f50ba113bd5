// Stand-in for the maker's Dravario.UI library (Controls): FileDropBorder, a Border that accepts a
// dropped file.
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;

namespace Dravario.UI.Controls;

public class FileDropBorder : Border
{
    public static readonly StyledProperty<ICommand?> CommandProperty =
        AvaloniaProperty.Register<FileDropBorder, ICommand?>(nameof(Command));

    /// <summary>Runs with the dropped file's local path.</summary>
    public ICommand? Command { get => GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

    public FileDropBorder()
    {
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            var path = e.DataTransfer.TryGetFile()?.TryGetLocalPath();
            if (path == null || Command?.CanExecute(path) != true) return;
            Command.Execute(path);
            e.Handled = true;
        });
    }
}
