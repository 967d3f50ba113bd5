/*
 * Holds the preview configuration, persists it through Save, and raises Changed.
 */
using VelbeTia.Configuration;

namespace VelbeTia.Services;

public interface ISettingsService
{
    PreviewConfiguration Config { get; }   // shared live settings
    void Save();
    event Action? Changed;
}
