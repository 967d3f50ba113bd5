/*
 * Shows the desktop open and save file pickers and turns the chosen file into a local filesystem
 * path. Both methods reach the storage provider through the main window of a classic desktop
 * application lifetime, and return null when there is no such window, when nothing is chosen, or
 * when the chosen item has no local path. The open picker takes one photon file, with an all-files
 * fallback filter, and the save picker offers TIFF and PNG.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace VelbeTia.Services;

public sealed class FileDialogService : IFileDialogService
{
    public async Task<string?> OpenPhotonFileAsync()
    {
        var storage = (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
        if (storage is null) return null;

        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open photon file",
            AllowMultiple = false,
            FileTypeFilter = new List<FilePickerFileType>
            {
                new("Photon files") { Patterns = new[] { "*.photons", "*.QAdata" } },
                new("All files") { Patterns = new[] { "*" } },
            },
        });
        // AllowMultiple is false, so only the first entry matters; an empty list yields null.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public async Task<string?> SaveExportFileAsync(string suggestedName)
    {
        var storage = (Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
        if (storage is null) return null;

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export",
            SuggestedFileName = suggestedName,
            FileTypeChoices = new List<FilePickerFileType>
            {
                new("TIFF") { Patterns = new[] { "*.tif", "*.tiff" } },
                new("PNG") { Patterns = new[] { "*.png" } },
            },
        });
        return file?.TryGetLocalPath();
    }
}
