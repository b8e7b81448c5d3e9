/*
 * Fetches patch data from one base URL over HTTPS, or plain HTTP on loopback. ReadAsync loads a
 * whole object into memory under a byte cap. DownloadAsync resumes a chunk into a partial file
 * with Range requests. Both resolve keys against the same root and share one HttpClient, which
 * Dispose releases. DownloadAsync rehashes the bytes already on disk, appends only the missing
 * tail and checks the SHA-256 of the whole file against the chunk hash.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Brivirio.Patching;

public sealed class HttpPatchSource : IPatchSource, IDisposable
{
    private readonly Uri root;
    private readonly HttpClient http;

    public HttpPatchSource(string baseUrl, HttpMessageHandler? handler = null)
    {
        root = new Uri(baseUrl.TrimEnd('/') + "/");
        if (root.Scheme != "https" && !(root.Scheme == "http" && root.IsLoopback))
            throw new ArgumentException("Patch storage requires HTTPS.");
        if (root.UserInfo.Length > 0 || root.Query.Length > 0 || root.Fragment.Length > 0)
            throw new ArgumentException("Invalid storage URL.");
        // The default handler does not follow redirects, so a 3xx reply is not a success status
        // and the read or range check throws. A caller's handler is used as given.
        http = handler is null
            ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            : new HttpClient(handler);
        http.Timeout = TimeSpan.FromMinutes(5);
    }

    public async Task<byte[]> ReadAsync(string key, int limit, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Get,
            new Uri(root, key));
        using var response = await http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException("Patch request failed.");
        await using var stream = await response.Content
            .ReadAsStreamAsync(ct).ConfigureAwait(false);

        var bytes = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so the buffer never grows past limit: with limit 100,
            // 90 bytes held and 20 just read, 110 > 100 throws.
            if (bytes.Length + n > limit)
                throw new InvalidDataException("Patch file is too large.");
            await bytes.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
        }
        return bytes.ToArray();
    }

    public async Task DownloadAsync(
        Chunk chunk,
        string partialPath,
        Action<int> transferred,
        CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(partialPath)!);
        using var file = new FileStream(
            partialPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None);
        // Whatever the file already holds counts as downloaded bytes of this chunk.
        var done = file.Length;
        if (done > chunk.Size) throw new InvalidDataException("Partial too large.");

        using SHA256 hasher = SHA256.Create();
        // Rehashing the existing bytes lets the final digest cover the whole chunk, and the file
        // position ends up at the end, so writes append.
        file.Seek(0, SeekOrigin.Begin);
        var buffer = new byte[81920];
        int n;
        while ((n = await file.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            hasher.TransformBlock(buffer, 0, n, null, 0);

        while (done < chunk.Size)
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri(root, Format.ChunkKey(chunk.Hash)));
            // The range is inclusive: Size 1000 and done 400 request bytes 400 to 999.
            request.Headers.Range = new(done, chunk.Size - 1);
            using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);
            // Only a 206 whose range and length match exactly is accepted, because a full 200 body
            // would be appended after the bytes already on disk.
            if (response.StatusCode != HttpStatusCode.PartialContent ||
                response.Content.Headers.ContentRange is not { From: { } from } ||
                response.Content.Headers.ContentRange.To is not { } to ||
                from != done ||
                to != chunk.Size - 1 ||
                response.Content.Headers.ContentLength !=
                    chunk.Size - done)
                throw new HttpRequestException("Bad range response.");

            await using Stream stream = await response.Content
                .ReadAsStreamAsync(ct).ConfigureAwait(false);
            // This loop either fills the chunk or throws, so the outer loop sends at most one
            // request.
            while (done < chunk.Size)
            {
                // Capping each read at the remaining size keeps writes inside the chunk.
                var slice = (int)Math.Min(buffer.Length, chunk.Size - done);
                var read = await stream.ReadAsync(
                    buffer.AsMemory(0, slice),
                    ct).ConfigureAwait(false);
                if (read == 0)
                    throw new EndOfStreamException("Patch file ended early.");
                await file.WriteAsync(buffer.AsMemory(0, read), ct)
                    .ConfigureAwait(false);
                hasher.TransformBlock(buffer, 0, read, null, 0);
                done += read;
                // The callback receives the size of each read, not a running total.
                transferred(read);
            }
        }
        hasher.TransformFinalBlock([], 0, 0);
        var actual = Convert.ToHexString(hasher.Hash!).ToLowerInvariant();
        // The digest is lowercase hex, so chunk.Hash must be too. On a mismatch the partial file
        // stays on disk.
        if (actual != chunk.Hash) throw new InvalidDataException("Bad hash.");
    }

    public void Dispose() => http.Dispose();
}
