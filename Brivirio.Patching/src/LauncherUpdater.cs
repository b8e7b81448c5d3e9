/*
 * Updates a launcher executable in place from release metadata fetched over HTTPS. LatestAsync
 * finds a release whose sequence is newer than the current one. PrepareAsync builds a GUID-named
 * job folder under Work that holds the package, the extracted files, a plan and a copy of the
 * running executable. CommitAsync swaps the staged executable in, keeping a backup. After that,
 * either CompleteAsync records an installed proof or RollbackAsync puts the original back. Each
 * step goes through ReadJob and GuardJob and writes journal.json, so a later process can tell how
 * far a job got.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;

namespace Brivirio.Patching;

/// <summary>
/// Contents of launcher.json: the release host base URL and a PEM public key.
/// </summary>
public sealed record LauncherTrust(string PatchBaseUrl, string PublicKeyPem);

public sealed partial class LauncherUpdater
{
    public const string ExecutableName = "BrivirioLauncher.exe";
    public const string CanonicalExecutableName = "StonewakeLauncher.exe";
    /// <summary>
    /// File name for the copy of the current executable that PrepareAsync places in each job
    /// folder.
    /// </summary>
    public const string HostName = "update-host.exe";
    private string _patchBaseUrl;
    private string _publicKey;
    /// <summary>
    /// A release is accepted only if its sequence is strictly greater than this value; LatestAsync,
    /// PrepareAsync and CommitAsync each check it.
    /// </summary>
    private long _currentSequence;

    /// <summary>
    /// The root is stored as a full path. Any target name other than the two constants throws.
    /// </summary>
    public LauncherUpdater(string root, string patchBaseUrl, string publicKey, long currentSequence, string targetExecutable = ExecutableName)
    { Root = Path.GetFullPath(root); _patchBaseUrl = patchBaseUrl; _publicKey = publicKey; _currentSequence = currentSequence;
        if (targetExecutable is not ExecutableName and not CanonicalExecutableName) throw new ArgumentException("Unsupported launcher executable.", nameof(targetExecutable));
        TargetExecutable = targetExecutable; }

    public string Root { get; }
    /// <summary>
    /// Holds the lock file, the job folders, failed.json and the installed-*.signed.json proofs.
    /// </summary>
    public string Work => Path.Combine(Root, ".launcher-update");
    public string TargetExecutable { get; }
    public string Executable => Path.Combine(Root, TargetExecutable);
    /// <summary>
    /// Called with "journal" once the applying state is written and with "promoted" once the
    /// executable has been replaced.
    /// </summary>
    public Action<string>? CommitCheckpoint { get; set; }
    /// <summary>
    /// Checked again on every read, so an invalid stored URL throws where it is used.
    /// </summary>
    private Uri BaseUri => ValidateBase(_patchBaseUrl);
    private static Uri ValidateBase(string value)
    { var uri = new Uri(value.TrimEnd('/') + '/'); if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new InvalidDataException("Launcher updates require a trusted HTTPS base URL."); return uri; }

    /// <summary>
    /// Rejects a linked or oversized launcher.json, an invalid base URL, and any key that does not
    /// import as a 256-bit ECDSA key.
    /// </summary>
    public static LauncherTrust ReadTrust(string directory)
    { var path = Path.Combine(directory, "launcher.json"); Format.NoLinks(directory);
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 32_768) throw new InvalidDataException("Invalid launcher configuration.");
        var trust = Format.Read<LauncherTrust>(File.ReadAllBytes(path)); ValidateBase(trust.PatchBaseUrl);
        using var key = ECDsa.Create(); key.ImportFromPem(trust.PublicKeyPem); if (key.KeySize != 256) throw new InvalidDataException("Invalid launcher signing key.");
        return trust;
    }

    /// <summary>
    /// Returns null on a 404, when Verify yields nothing, or when the release is not newer. The
    /// body is read in 8 KiB pieces and capped at 65,536 bytes; one more byte throws.
    /// </summary>
    public async Task<VerifiedLauncherRelease?> LatestAsync(HttpClient http, CancellationToken ct)
    { using var response = await http.GetAsync(new Uri(BaseUri, "chunks/launcher/latest.json"), HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return null; response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(ct); using var metadata = new MemoryStream(); var buffer = new byte[8192]; int read;
        while ((read = await input.ReadAsync(buffer, ct)) != 0) { if (metadata.Length + read > 65_536) throw new InvalidDataException("Launcher metadata too large."); metadata.Write(buffer, 0, read); }
        var release = Verify(metadata.ToArray(), requireNewer: true); return release?.Release.Sequence > _currentSequence ? release : null;
    }

    /// <summary>
    /// Accepts only a direct child of Work whose name is a 32-digit GUID in "N" format, compared
    /// case-insensitively. Returns the normalized path without a trailing separator.
    /// </summary>
    public string GuardJob(string path)
    { var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar); if (!string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(Work), StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(Path.GetFileName(full), "N", out _)) throw new IOException("Invalid launcher update directory."); Installer.CheckTree(full); return full; }

    /// <summary>
    /// Refuses a drive root, a folder holding .brivirio-install.json, or a folder named .patch. The
    /// lock file is opened with FileShare.None, so a second opener gets an IOException until the
    /// caller disposes the returned stream.
    /// </summary>
    public FileStream AcquireLock()
    { Format.NoLinks(Root); if (Path.GetPathRoot(Root)?.TrimEnd('\\') == Root.TrimEnd('\\') || File.Exists(Path.Combine(Root, ".brivirio-install.json")) || Path.GetFileName(Root).Equals(".patch", StringComparison.OrdinalIgnoreCase)) throw new IOException("Use a dedicated writable launcher folder."); Directory.CreateDirectory(Work); Format.NoLinks(Work);
        return new FileStream(Path.Combine(Work, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// The candidate is re-verified rather than trusted as passed in. The whole preparation runs
    /// under the lock, and any failure removes the job folder through DeleteJob.
    /// </summary>
    public async Task<string> PrepareAsync(VerifiedLauncherRelease candidate, HttpClient http, int parentPid, long parentStartTicks, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        var verified = Verify(candidate.Envelope, requireNewer: false);
        if (verified.Release.Sequence <= _currentSequence) throw new InvalidDataException("Launcher downgrade or reused sequence rejected.");
        using var updateLock = AcquireLock(); var job = Path.Combine(Work, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(job); GuardJob(job);
        try
        {
            // Headroom check, for example a 20,000,000-byte package and a 10,000,000-byte
            // executable need 20,000,000 + 30,000,000 + 67,108,864 = 117,108,864 free bytes.
            var drive = new DriveInfo(Path.GetPathRoot(Root)!); if (drive.AvailableFreeSpace < verified.Release.PackageBytes + 3L * verified.Release.ExecutableBytes + 64L * 1_048_576) throw new IOException("Not enough free space for a recoverable launcher update.");
            Format.AtomicWrite(Path.Combine(job, "release.signed.json"), verified.Envelope);
            var archive = Path.Combine(job, "package.zip");
            // A missing Content-Length is allowed, but a present one must equal the signed size.
            // CreateNew makes an existing package.zip throw.
            using (var response = await http.GetAsync(verified.Release.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)) { response.EnsureSuccessStatusCode(); var contentLength = response.Content.Headers.ContentLength; if (contentLength is {} expected && expected != verified.Release.PackageBytes) throw new InvalidDataException("Launcher download length mismatch."); using var input = await response.Content.ReadAsStreamAsync(ct); using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1_048_576, FileOptions.Asynchronous); var buffer = new byte[1_048_576]; long total = 0; int bytes;
                // Stops as soon as the running total passes the signed size. Progress reports the
                // cumulative byte count.
                while ((bytes = await input.ReadAsync(buffer, ct)) != 0) { total += bytes; if (total > verified.Release.PackageBytes) throw new InvalidDataException("Launcher download exceeded signed size."); await output.WriteAsync(buffer.AsMemory(0, bytes), ct); progress?.Report(total); }
                // Flushing to disk makes sure the hash in ExtractVerifiedAsync reads the complete,
                // persisted file.
                if (total != verified.Release.PackageBytes) throw new InvalidDataException("Incomplete launcher download."); await output.FlushAsync(ct); output.Flush(flushToDisk: true); }
            await ExtractVerifiedAsync(job, verified.Release, ct);
            // These hashes let CommitAsync detect whether the executable or configuration changed
            // between prepare and commit.
            var original = await Installer.HashFileAsync(Executable, ct); var configuration = await Installer.HashFileAsync(Path.Combine(Root, "launcher.json"), ct);
            // The nonce is 32 random bytes written as 64 lowercase hex characters.
            var plan = new LauncherUpdatePlan(parentPid, parentStartTicks, original, configuration, verified.ManifestHash, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)), TargetExecutable);
            Format.AtomicWrite(Path.Combine(job, "plan.json"), Format.Serialize(plan));
            File.Copy(Executable, Path.Combine(job, HostName));
            // The host copy must match the original bytes exactly.
            if (await Installer.HashFileAsync(Path.Combine(job, HostName), ct) != original) throw new IOException("Launcher update host copy failed verification.");
            return job;
        }
        catch { DeleteJob(job); throw; }
    }

    /// <summary>
    /// Runs only on a job that passes GuardJob. The package hash is checked before the archive is
    /// opened.
    /// </summary>
    public async Task ExtractVerifiedAsync(string job, LauncherRelease release, CancellationToken ct = default)
    {
        GuardJob(job); if (await Installer.HashFileAsync(Path.Combine(job, "package.zip"), ct) != release.PackageSha256) throw new InvalidDataException("Launcher ZIP hash mismatch.");
        var stage = Path.Combine(job, "stage"); Directory.CreateDirectory(stage);
        using var zip = ZipFile.OpenRead(Path.Combine(job, "package.zip"));
        // For launcher.json and README.txt the sizes are upper limits, not exact lengths.
        var expected = new Dictionary<string, (long Size, string Hash)>(StringComparer.Ordinal) { [ExecutableName] = (release.ExecutableBytes, release.ExecutableSha256), ["launcher.json"] = (32_768, release.ConfigurationSha256), ["README.txt"] = (65_536, release.ReadmeSha256) };
        // Together with the name and duplicate checks below, this allows exactly these three names
        // and nothing else.
        if (zip.Entries.Count != 3) throw new InvalidDataException("Unexpected launcher archive contents.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            // An entry fails if its name is unknown (case-sensitive), is repeated
            // (case-insensitive), is over its limit, is an executable of the wrong exact size, or
            // has the Unix symlink file type (0xA000) in the high 16 bits of its external
            // attributes.
            if (!expected.TryGetValue(entry.FullName, out var wanted) || !seen.Add(entry.FullName) || entry.Length > wanted.Size || entry.FullName == ExecutableName && entry.Length != release.ExecutableBytes || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Unsafe launcher archive entry.");
            var destination = Format.Under(stage, entry.FullName); using (var input = entry.Open()) using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { await input.CopyToAsync(output, ct); output.Flush(true); }
            if (await Installer.HashFileAsync(destination, ct) != wanted.Hash) throw new InvalidDataException("Launcher archive entry hash mismatch.");
        }
        // Applies the same size, link, URL and key-size rules to the staged configuration.
        var trust = ReadTrust(stage);
        using var newKey = ECDsa.Create(); using var currentKey = ECDsa.Create(); newKey.ImportFromPem(trust.PublicKeyPem); currentKey.ImportFromPem(_publicKey);
        // Keys are compared by their exported SubjectPublicKeyInfo bytes, so PEM formatting
        // differences do not matter.
        if (!newKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(currentKey.ExportSubjectPublicKeyInfo()) || ValidateBase(trust.PatchBaseUrl) != BaseUri) throw new InvalidDataException("Automatic launcher updates cannot change the pinned key or release host.");
    }

    /// <summary>
    /// Rebuilds a job from disk. Every hash and the nonce must be well formed, the parent fields
    /// positive, the manifest hash equal to the signed one, and the target name equal to this
    /// instance's.
    /// </summary>
    public (LauncherUpdatePlan Plan, VerifiedLauncherRelease Release) ReadJob(string job)
    {
        GuardJob(job); var plan = Format.Read<LauncherUpdatePlan>(File.ReadAllBytes(Path.Combine(job, "plan.json"))); var release = Verify(File.ReadAllBytes(Path.Combine(job, "release.signed.json")), false);
        foreach (var hash in new[] { plan.OriginalHash, plan.ConfigurationHash, plan.ManifestHash, plan.Nonce }) Format.ValidateHash(hash);
        if (plan.ParentPid < 1 || plan.ParentStartTicks < 1 || plan.ManifestHash != release.ManifestHash || plan.TargetExecutable != TargetExecutable) throw new InvalidDataException("Invalid launcher update plan.");
        return (plan, release);
    }

    /// <summary>
    /// Records the state together with the writing process's id and UTC start ticks.
    /// </summary>
    public void WriteJournal(string job, string state) { GuardJob(job); using var self = Process.GetCurrentProcess(); Format.AtomicWrite(Path.Combine(job, "journal.json"), Format.Serialize(new LauncherUpdateJournal(state, self.Id, self.StartTime.ToUniversalTime().Ticks))); }

    public async Task CommitAsync(string job, CancellationToken ct = default)
    {
        var (plan, release) = ReadJob(job);
        // All four preconditions are checked again at commit time, because the plan may have been
        // prepared by another process earlier.
        if (release.Release.Sequence <= _currentSequence || await Installer.HashFileAsync(Executable, ct) != plan.OriginalHash || await Installer.HashFileAsync(Path.Combine(Root, "launcher.json"), ct) != plan.ConfigurationHash || await Installer.HashFileAsync(Path.Combine(job, "stage", ExecutableName), ct) != release.Release.ExecutableSha256) throw new IOException("Launcher or its configuration changed during the update.");
        var backup = Path.Combine(job, "backup"); Directory.CreateDirectory(backup);
        // "applying" is written before the swap, so an interruption leaves a journal that shows a
        // replacement may have started.
        WriteJournal(job, "applying"); CommitCheckpoint?.Invoke("journal"); await ReplaceAsync(Path.Combine(job, "stage", ExecutableName), Executable, Path.Combine(backup, ExecutableName), ct); CommitCheckpoint?.Invoke("promoted");
        WriteJournal(job, "awaiting-startup");
    }

    public async Task RollbackAsync(string job)
    {
        // If the executable still matches the original hash, there is nothing to restore and only
        // the failure record and journal are written.
        var (plan, release) = ReadJob(job); var backup = Path.Combine(job, "backup", ExecutableName); var current = await Installer.HashFileAsync(Executable);
        if (current != plan.OriginalHash)
        {
            // A restore happens only when the current file is exactly the new release and the
            // backup is exactly the original. Any other mix throws and keeps the backup.
            if (current != release.Release.ExecutableSha256 || !File.Exists(backup) || await Installer.HashFileAsync(backup) != plan.OriginalHash) throw new IOException("Ambiguous launcher recovery; backup retained.");
            // The restore works from a copy, so the backup file itself stays in place.
            File.Copy(backup, Path.Combine(job, "restore.exe"), true); await ReplaceAsync(Path.Combine(job, "restore.exe"), Executable, null);
        }
        // FailedBefore reads this manifest hash, so the same release can be recognized and skipped
        // later.
        Format.AtomicWrite(Path.Combine(Work, "failed.json"), Format.Serialize(new { manifestHash = release.ManifestHash })); WriteJournal(job, "rolled-back");
    }

    public async Task CompleteAsync(string job)
    {
        var (plan, release) = ReadJob(job);
        // The executable must now be the released one, and launcher.json must still match the hash
        // taken during preparation.
        if (await Installer.HashFileAsync(Executable) != release.Release.ExecutableSha256 || await Installer.HashFileAsync(Path.Combine(Root, "launcher.json")) != plan.ConfigurationHash) throw new IOException("Updated launcher failed final verification.");
        // The proof is named after the executable hash, which lets EnsureCanonicalExecutableAsync
        // find the proof for an installed file.
        Format.AtomicWrite(InstalledProofPath(release.Release.ExecutableSha256), release.Envelope); WriteJournal(job, "complete");
        // A successful completion clears any failure record, whichever release that record names.
        if (File.Exists(Path.Combine(Work, "failed.json"))) File.Delete(Path.Combine(Work, "failed.json"));
    }

    /// <summary>
    /// The hash is validated before it becomes part of a file name.
    /// </summary>
    public string InstalledProofPath(string executableHash) { Format.ValidateHash(executableHash); return Path.Combine(Work, "installed-" + executableHash + ".signed.json"); }

    /// <summary>
    /// Makes the launcher available under the canonical name, under the same lock. An existing
    /// canonical file is accepted only if it is identical or has a matching signed proof; otherwise
    /// it is left untouched and an error is raised.
    /// </summary>
    public async Task<string> EnsureCanonicalExecutableAsync(CancellationToken ct = default)
    {
        using var updateLock = AcquireLock();
        var source = Path.Combine(Root, ExecutableName);
        var destination = Path.Combine(Root, CanonicalExecutableName);
        Format.NoLinks(source);
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked launcher executable.");
        var ownHash = await Installer.HashFileAsync(source, ct);

        if (File.Exists(destination))
        {
            Format.NoLinks(destination);
            if ((File.GetAttributes(destination) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked Stonewake executable.");
            var installedHash = await Installer.HashFileAsync(destination, ct);
            if (installedHash == ownHash) return destination;
            var proof = InstalledProofPath(installedHash);
            Format.NoLinks(proof);
            if (!File.Exists(proof) || new FileInfo(proof).Length > 65_536) throw new IOException("StonewakeLauncher.exe already exists without a matching signed installation record. Keep both files and repair the launcher using Windows setup.");
            if ((File.GetAttributes(proof) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked launcher installation record.");
            var envelope = await File.ReadAllBytesAsync(proof, ct);
            if (Verify(envelope, requireNewer: false).Release.ExecutableSha256 != installedHash) throw new IOException("Installed Stonewake launcher signature does not match its executable.");
            return destination;
        }

        // The copy is staged inside Work and moved into place only after checking that both the
        // copy and the source still have the original hash.
        var temporary = Path.Combine(Work, "migrate-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            File.Copy(source, temporary);
            if (await Installer.HashFileAsync(temporary, ct) != ownHash || await Installer.HashFileAsync(source, ct) != ownHash) throw new IOException("Launcher changed while preparing its new executable name.");
            ct.ThrowIfCancellationRequested();
            // Move without overwrite throws if the destination appeared in the meantime.
            File.Move(temporary, destination);
        }
        finally
        {
            // Removes the temporary file only if the move did not happen.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return destination;
    }

    /// <summary>
    /// Returns false when there is no failure record or the record has no manifestHash entry.
    /// </summary>
    public bool FailedBefore(string hash) { var path = Path.Combine(Work, "failed.json"); if (!File.Exists(path)) return false; Format.NoLinks(Work); if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked launcher update state."); return Format.Read<Dictionary<string, string>>(File.ReadAllBytes(path)).GetValueOrDefault("manifestHash") == hash; }
    /// <summary>
    /// Deletes a job only when everything in it has a known name. Any unexpected file, subfolder or
    /// nested folder makes it return silently and keep the folder.
    /// </summary>
    public void DeleteJob(string job)
    {
        GuardJob(job);
        var known = new HashSet<string>(["plan.json", "release.signed.json", "package.zip", "journal.json", "ack.json", HostName, "failure.txt", "restore.exe"], StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(job)) if (!known.Contains(Path.GetFileName(file))) return;
        foreach (var directory in Directory.EnumerateDirectories(job)) { var name = Path.GetFileName(directory); if (name is not ("stage" or "backup") || Directory.EnumerateDirectories(directory).Any() || Directory.EnumerateFiles(directory).Any(f => Path.GetFileName(f) is not (ExecutableName or "launcher.json" or "README.txt"))) return; }
        Directory.Delete(job, true);
    }
}
