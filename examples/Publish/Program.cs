// Publishes signed releases into a patch storage folder laid out as the launcher reads it:
//   game <storage> <key.pem> <channel> <folder> <contentVersion> <protocolVersion> <sequence> <executable> [<realmContentVersion> <realmProtocolVersion>]
//   notes <storage> <key.pem> <channel> <feed.json>
//   launcher <storage> <key.pem> <publishedLauncherFolder> <sequence> <launcherVersion> <patchBaseUrl>
using System.IO.Compression;
using System.Security.Cryptography;
using Brivirio.Patching;

// Loads a P-256 ECDSA key from the PEM file, or creates one and saves it, then runs the chosen
// command. Every output goes through Write, which puts bytes at a storage-relative key through
// Format.AtomicWrite. "game" stores content-addressed chunks and a signed manifest, then points
// the channel at it. "notes" signs a channel's feed. "launcher" packages three files and publishes
// a signed release record. An unknown command throws only after the key has been loaded or
// created.
var (command, storage, keyPath) = (args[0], Path.GetFullPath(args[1]), args[2]);
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
if (File.Exists(keyPath)) key.ImportFromPem(File.ReadAllText(keyPath));
else
{
    // A missing key file means a fresh key is saved there. The public half goes beside it, so
    // "key.pem" also yields "key.pub.pem".
    File.WriteAllText(keyPath, key.ExportECPrivateKeyPem());
    File.WriteAllText(Path.ChangeExtension(keyPath, ".pub.pem"), key.ExportSubjectPublicKeyInfoPem());
}
void Write(string storageKey, byte[] bytes) => Format.AtomicWrite(Path.Combine(storage, storageKey), bytes);

switch (command)
{
    case "game":
    {
        var (channel, folder) = (args[3], Path.GetFullPath(args[4]));
        var files = new List<ReleaseFile>();
        // Ordinal ordering gives the same file order on any machine and culture. Relative paths
        // are stored with forward slashes.
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            // Every chunk is stored under its hash; a chunk already stored is the same bytes.
            files.Add(await Chunker.ScanAsync(path, Path.GetRelativePath(folder, path).Replace('\\', '/'), (chunk, _, bytes) =>
            {
                var target = Path.Combine(storage, Format.ChunkKey(chunk.Hash));
                // A chunk that is already stored is not written again.
                if (!File.Exists(target)) Write(Format.ChunkKey(chunk.Hash), bytes.ToArray());
                return Task.CompletedTask;
            }));
        }
        var manifest = new Manifest(1, args[5], int.Parse(args[6]), channel, long.Parse(args[7]), args[8], files);
        var envelope = Format.Sign(manifest, key);
        var hash = Format.Hash(envelope);
        Write(Format.ManifestKey(hash), envelope);
        // The pointer names the manifest by hash, so it is written only after the manifest itself
        // is stored.
        Write(Format.PointerKey(channel), Format.Serialize(new ChannelPointer(hash)));
        // Both realm arguments are needed. With exactly ten arguments, args[9] is ignored and the
        // manifest's own versions are used.
        var realm = args.Length > 10 ? new RealmVersion(args[9], int.Parse(args[10])) : new RealmVersion(manifest.ContentVersion, manifest.ProtocolVersion);
        Write("channels/" + channel + "/realm.json", Format.Serialize(realm));
        Console.WriteLine($"game {manifest.ContentVersion} ({files.Count} files) -> {Format.ManifestKey(hash)}");
        break;
    }
    case "notes":
    {
        var feed = Format.Read<ReleaseNotesFeed>(File.ReadAllBytes(args[4]));
        // A mismatched channel throws before anything is written.
        if (feed.Channel != args[3]) throw new InvalidDataException("The feed names another channel.");
        var envelope = ReleaseNotesFormat.Sign(feed, key);
        var notes = new VerifiedReleaseNotes(feed, envelope, Format.Hash(envelope));
        Write(ReleaseNotesFormat.RevisionKey(notes), envelope);
        Write(ReleaseNotesFormat.LatestKey(feed.Channel), envelope);
        Console.WriteLine($"notes revision {feed.Revision} -> {ReleaseNotesFormat.LatestKey(feed.Channel)}");
        break;
    }
    case "launcher":
    {
        var folder = Path.GetFullPath(args[3]);
        // The order matters: hashes[0..2] and the size of names[0] map to the executable,
        // launcher.json and README.txt in that order.
        string[] names = [LauncherUpdater.ExecutableName, "launcher.json", "README.txt"];
        var package = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N") + ".zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (var name in names) zip.CreateEntryFromFile(Path.Combine(folder, name), name);
        var packageBytes = File.ReadAllBytes(package);
        File.Delete(package);
        var packageHash = Format.Hash(packageBytes);
        // The package key contains its hash, so each distinct package gets its own key. The URL
        // base has trailing slashes trimmed, which leaves exactly one slash before the key.
        var packageKey = "chunks/launcher/" + packageHash + ".zip";
        Write(packageKey, packageBytes);
        var hashes = names.Select(name => Format.Hash(File.ReadAllBytes(Path.Combine(folder, name)))).ToArray();
        var release = new LauncherRelease(1, LauncherUpdater.ArtifactType, long.Parse(args[4]), args[5], LauncherUpdater.Platform,
            packageBytes.Length, packageHash, new FileInfo(Path.Combine(folder, names[0])).Length, hashes[0], hashes[1], hashes[2],
            args[6].TrimEnd('/') + "/" + packageKey, true);
        var payload = Format.Serialize(release);
        // latest.json holds the serialized release in base64, plus a base64 SHA-256 ECDSA
        // signature over those exact bytes.
        Write("chunks/launcher/latest.json", Format.Serialize(new SignedManifest(Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)))));
        Console.WriteLine($"launcher {release.LauncherVersion} (sequence {release.Sequence}) -> {packageKey}");
        break;
    }
    default:
        throw new ArgumentException("Unknown command: " + command);
}
