/*
 * A single asynchronous, cancellable operation that opens content in Fiji.
 */
namespace VelbeTia.Services;

public interface IFijiService
{
    Task OpenInFijiAsync(CancellationToken ct = default);
}
