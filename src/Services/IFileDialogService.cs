namespace VelbeTia.Services;

/// <summary>
/// Abstraction over the OS file-picker so ViewModels stay UI-framework agnostic and testable.
/// </summary>
public interface IFileDialogService
{
    /// <summary>Shows an "open" dialog for a photon file. Returns the selected path or <c>null</c> if cancelled.</summary>
    Task<string?> OpenPhotonFileAsync();

    /// <summary>Shows a "save" dialog for exports. Returns the chosen path or <c>null</c> if cancelled.</summary>
    Task<string?> SaveExportFileAsync(string suggestedName);
}
