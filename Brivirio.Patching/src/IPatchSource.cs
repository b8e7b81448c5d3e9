/*
 * Sources of patch bytes: bounded whole reads and resumable, hash-checked chunk downloads.
 */
namespace Brivirio.Patching;

public interface IPatchSource
{
    Task<byte[]> ReadAsync(string key, int limit, CancellationToken ct);
    Task DownloadAsync(Chunk chunk, string partialPath, Action<int> transferred, CancellationToken ct);
}
