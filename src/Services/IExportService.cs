/*
 * Exports an ExportRequest asynchronously, with optional progress reporting and cancellation.
 */
using VelbeTia.Models;

namespace VelbeTia.Services;

public interface IExportService
{
    Task ExportAsync(ExportRequest req, IProgress<double>? progress = null, CancellationToken ct = default);
}
