/*
 * Stands in for remote patch storage: an HttpMessageHandler maps each request path to a file under
 * a temporary Root, logs it in Requests, and lets a test replace the reply through Answer. The
 * publishing helpers fill Root through the library's Chunker and Format calls, so a client under
 * test downloads what the library itself would publish. Static helpers build input folders and
 * seeded bytes, and test parallelization is turned off for the whole assembly.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Brivirio.Patching;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivirio.Tests;

/// <summary>
/// Patch storage in a temporary folder, published with the library's own calls and served to
/// HttpClient by this handler, with byte ranges answered 206 as a static file server does.
/// </summary>
internal sealed class Storage : HttpMessageHandler
{
    public const string BaseUrl = "https://storage.test/";
    public const string Channel = "live";
    public string Root { get; } = Directory.CreateTempSubdirectory("brivirio-storage-").FullName;
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public string PublicKey => Key.ExportSubjectPublicKeyInfoPem();
    public List<string> Requests { get; } = [];
    /// <summary>Answers a request instead of the folder when it returns a response.</summary>
    public Func<HttpRequestMessage, HttpResponseMessage?>? Answer { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A request for BaseUrl + "chunks/ab" becomes the key "chunks/ab", read from
        // Root/chunks/ab.
        var key = request.RequestUri!.AbsolutePath.TrimStart('/');
        // Single allows only one range per request; more than one throws.
        var range = request.Headers.Range?.Ranges.Single();
        // Logs entries such as "chunks/ab 100-199", or "chunks/ab 100-" when the range has no end;
        // this runs before Answer, so overridden requests are logged too.
        Requests.Add(key + (range is null ? "" : " " + range.From + "-" + range.To));
        if (Answer?.Invoke(request) is { } answer) return Task.FromResult(answer);
        var path = Path.Combine(Root, key);
        if (!File.Exists(path)) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var bytes = File.ReadAllBytes(path);
        if (range is null) return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
        // A range with no end runs to the last byte: for a 500-byte file, bytes=100- gives from
        // 100 and to 499.
        var (from, to) = (range.From!.Value, range.To ?? bytes.Length - 1);
        // Range ends are inclusive, so the slice stops at to + 1: 100..500 is 400 bytes.
        var content = new ByteArrayContent(bytes[(int)from..(int)(to + 1)]);
        // Reports the full length, as in "bytes 100-499/500".
        content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, bytes.Length);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = content });
    }

    /// <summary>
    /// Keys are paths relative to Root, the same form SendAsync receives.
    /// </summary>
    public void Write(string key, byte[] bytes) => Format.AtomicWrite(Path.Combine(Root, key), bytes);

    public byte[] Read(string key) => File.ReadAllBytes(Path.Combine(Root, key));

    /// <summary>Chunks every file of the folder into storage, signs the manifest and points the channel at it.</summary>
    public async Task<string> PublishGameAsync(string folder, string version, long sequence, string executable, RealmVersion? realm = null)
    {
        var files = new List<ReleaseFile>();
        // Ordinal sorting fixes the file order, so the same folder always yields the same manifest
        // and hash.
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            files.Add(await Chunker.ScanAsync(path, Path.GetRelativePath(folder, path), (chunk, _, bytes) =>
            {
                // Chunks are stored under a key from their hash, so identical chunks share one
                // file.
                Write(Format.ChunkKey(chunk.Hash), bytes.ToArray());
                return Task.CompletedTask;
            }));
        var envelope = Format.Sign(new Manifest(1, version, 7, Channel, sequence, executable, files), Key);
        var hash = Format.Hash(envelope);
        // The manifest is stored under its envelope's hash before the channel pointer names that
        // hash.
        Write(Format.ManifestKey(hash), envelope);
        Write(Format.PointerKey(Channel), Format.Serialize(new ChannelPointer(hash)));
        Write("channels/" + Channel + "/realm.json", Format.Serialize(realm ?? new RealmVersion(version, 7)));
        return hash;
    }

    /// <summary>The SignedManifest envelope that launcher releases share with game manifests.</summary>
    public byte[] Sign<T>(T value, ECDsa? key = null)
    {
        var payload = Format.Serialize(value);
        // The signature covers the raw payload bytes, so a verifier must decode the base64 payload
        // before checking it.
        return Format.Serialize(new SignedManifest(Convert.ToBase64String(payload),
            Convert.ToBase64String((key ?? Key).SignData(payload, HashAlgorithmName.SHA256))));
    }

    public byte[] Trust(string baseUrl = BaseUrl, string? publicKey = null) =>
        Format.Serialize(new LauncherTrust(baseUrl, publicKey ?? PublicKey));

    /// <summary>Zips a launcher package into storage and returns its signed release.</summary>
    public LauncherRelease PublishLauncher(long sequence, byte[] executable, byte[] configuration, params string[] extraEntries)
    {
        byte[] readme = "Stonewake launcher"u8.ToArray();
        var package = new MemoryStream();
        // leaveOpen keeps the stream usable, and disposing the archive finishes the zip, so
        // ToArray must come after this block.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in new[] { (LauncherUpdater.ExecutableName, executable), ("launcher.json", configuration), ("README.txt", readme) }
                         .Concat(extraEntries.Select(e => (e, readme))))
                using (var entry = zip.CreateEntry(name).Open()) entry.Write(bytes);
        var zipped = package.ToArray();
        var key = "chunks/launcher/" + Format.Hash(zipped) + ".zip";
        Write(key, zipped);
        // The URL is absolute under BaseUrl, so the download comes back through this handler.
        var release = new LauncherRelease(1, LauncherUpdater.ArtifactType, sequence, "v" + sequence, LauncherUpdater.Platform, zipped.Length,
            Format.Hash(zipped), executable.Length, Format.Hash(executable), Format.Hash(configuration), Format.Hash(readme), BaseUrl + key, true);
        // Each call overwrites latest.json, so the last release published is the one served.
        Write("chunks/launcher/latest.json", Sign(release));
        return release;
    }

    public static string Folder(params (string Path, byte[] Bytes)[] files)
    {
        var folder = Directory.CreateTempSubdirectory("brivirio-files-").FullName;
        foreach (var (path, bytes) in files)
        {
            // Creates any subfolders named in the path before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllBytes(Path.Combine(folder, path), bytes);
        }
        return folder;
    }

    public static byte[] Random(int size, int seed)
    {
        var bytes = new byte[size];
        // The same seed always gives the same bytes, so test data can be rebuilt.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }
}
