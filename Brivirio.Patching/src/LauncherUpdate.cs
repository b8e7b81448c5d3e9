/*
 * Checks signed launcher release metadata and installs launcher files, and defines the records
 * that carry an update between processes. Verify rejects oversized envelopes first. It then
 * extracts and parses the signed payload and rejects any field outside the accepted ranges.
 * Finally it returns the release together with the raw envelope and that envelope's hash.
 * ReplaceAsync swaps a staged file into place, optionally keeping the old one as a backup, and
 * retries while the target is locked.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brivirio.Patching;

/// <summary>
/// Nothing in this record checks its values; Verify applies all the schema, size, URL, name and
/// hash checks.
/// </summary>
public sealed record LauncherRelease
{
    public LauncherRelease(int Schema, string ArtifactType, long Sequence, string LauncherVersion, string Platform, long PackageBytes, string PackageSha256, long ExecutableBytes, string ExecutableSha256, string ConfigurationSha256, string ReadmeSha256, string DownloadUrl, bool SelfUpdateSupported)
    {
        this.Schema = Schema;
        this.ArtifactType = ArtifactType;
        this.Sequence = Sequence;
        this.LauncherVersion = LauncherVersion;
        this.Platform = Platform;
        this.PackageBytes = PackageBytes;
        this.PackageSha256 = PackageSha256;
        this.ExecutableBytes = ExecutableBytes;
        this.ExecutableSha256 = ExecutableSha256;
        this.ConfigurationSha256 = ConfigurationSha256;
        this.ReadmeSha256 = ReadmeSha256;
        this.DownloadUrl = DownloadUrl;
        this.SelfUpdateSupported = SelfUpdateSupported;
    }

    public int Schema { get; init; }
    public string ArtifactType { get; init; }
    public long Sequence { get; init; }
    public string LauncherVersion { get; init; }
    public string Platform { get; init; }
    public long PackageBytes { get; init; }
    public string PackageSha256 { get; init; }
    public long ExecutableBytes { get; init; }
    public string ExecutableSha256 { get; init; }
    public string ConfigurationSha256 { get; init; }
    public string ReadmeSha256 { get; init; }
    public string DownloadUrl { get; init; }
    public bool SelfUpdateSupported { get; init; }

    /// <summary>
    /// Lets callers deconstruct positionally, in the same order as the constructor parameters.
    /// </summary>
    public void Deconstruct(out int Schema, out string ArtifactType, out long Sequence, out string LauncherVersion, out string Platform, out long PackageBytes, out string PackageSha256, out long ExecutableBytes, out string ExecutableSha256, out string ConfigurationSha256, out string ReadmeSha256, out string DownloadUrl, out bool SelfUpdateSupported)
    {
        Schema = this.Schema;
        ArtifactType = this.ArtifactType;
        Sequence = this.Sequence;
        LauncherVersion = this.LauncherVersion;
        Platform = this.Platform;
        PackageBytes = this.PackageBytes;
        PackageSha256 = this.PackageSha256;
        ExecutableBytes = this.ExecutableBytes;
        ExecutableSha256 = this.ExecutableSha256;
        ConfigurationSha256 = this.ConfigurationSha256;
        ReadmeSha256 = this.ReadmeSha256;
        DownloadUrl = this.DownloadUrl;
        SelfUpdateSupported = this.SelfUpdateSupported;
    }
}

/// <summary>
/// ManifestHash is Format.Hash of Envelope exactly as received, which is also the key FailedBefore
/// is asked about.
/// </summary>
public sealed record VerifiedLauncherRelease(
    LauncherRelease Release,
    byte[] Envelope,
    string ManifestHash);

public sealed record LauncherUpdatePlan
{
    /// <summary>
    /// TargetExecutable is the only optional parameter, so it must stay last; callers that omit it
    /// get "BrivirioLauncher.exe".
    /// </summary>
    public LauncherUpdatePlan(int ParentPid, long ParentStartTicks, string OriginalHash, string ConfigurationHash, string ManifestHash, string Nonce, string TargetExecutable = LauncherUpdater.ExecutableName)
    {
        this.ParentPid = ParentPid;
        this.ParentStartTicks = ParentStartTicks;
        this.OriginalHash = OriginalHash;
        this.ConfigurationHash = ConfigurationHash;
        this.ManifestHash = ManifestHash;
        this.Nonce = Nonce;
        this.TargetExecutable = TargetExecutable;
    }

    public int ParentPid { get; init; }
    public long ParentStartTicks { get; init; }
    public string OriginalHash { get; init; }
    public string ConfigurationHash { get; init; }
    public string ManifestHash { get; init; }
    public string Nonce { get; init; }
    public string TargetExecutable { get; init; }

    public void Deconstruct(out int ParentPid, out long ParentStartTicks, out string OriginalHash, out string ConfigurationHash, out string ManifestHash, out string Nonce, out string TargetExecutable)
    {
        ParentPid = this.ParentPid;
        ParentStartTicks = this.ParentStartTicks;
        OriginalHash = this.OriginalHash;
        ConfigurationHash = this.ConfigurationHash;
        ManifestHash = this.ManifestHash;
        Nonce = this.Nonce;
        TargetExecutable = this.TargetExecutable;
    }
}

public sealed record LauncherUpdateJournal(
    string State,
    int HostPid,
    long HostStartTicks);

public sealed record LauncherUpdateAck(
    string Nonce,
    long Sequence,
    string ExecutableHash);

public sealed partial class LauncherUpdater
{
    /// <summary>
    /// Verify compares the release against these strings with ordinal, case-sensitive equality.
    /// </summary>
    public const string ArtifactType = "brivirio-launcher";
    public const string Platform = "win-x64";
    /// <summary>
    /// 1L &lt;&lt; 30 is 1,073,741,824 bytes; it caps PackageBytes and ExecutableBytes alike.
    /// </summary>
    private const long MaximumPackageBytes = 1L << 30;

    /// <summary>
    /// Checks the signature against the pinned key, then the fields LauncherRelease leaves
    /// unchecked. With requireNewer, a release that is not newer than the running one, or that
    /// failed before, gives null.
    /// </summary>
    public VerifiedLauncherRelease? Verify(byte[] envelope, bool requireNewer)
    {
        LauncherRelease release;
        try
        {
            // The size check runs before any signature or JSON work, so an envelope over 65,536
            // bytes is refused without being parsed.
            if (envelope.Length > 65_536) throw new InvalidDataException("Launcher metadata too large.");
            release = Format.Read<LauncherRelease>(Format.SignedPayload(envelope, _publicKey));
            // A malformed URL throws UriFormatException, a FormatException, and a null DownloadUrl
            // throws ArgumentNullException; both reach the catch below.
            var download = new Uri(release.DownloadUrl);
            // The download must use HTTPS on BaseUri's host (case-insensitive) and port, with no
            // user info or fragment. For example, a URL on the right host with a different
            // explicit port fails the Port test. Sequence must be at least 1, and both sizes must
            // lie in 1..MaximumPackageBytes.
            if (release.Schema != 1 || release.ArtifactType != ArtifactType || release.Platform != Platform || release.Sequence < 1 ||
                release.PackageBytes is < 1 or > MaximumPackageBytes || release.ExecutableBytes is < 1 or > MaximumPackageBytes ||
                download.Scheme != Uri.UriSchemeHttps || download.UserInfo.Length != 0 || download.Fragment.Length != 0 ||
                !string.Equals(download.Host, BaseUri.Host, StringComparison.OrdinalIgnoreCase) || download.Port != BaseUri.Port)
                throw new InvalidDataException("Unsupported launcher release.");
            Format.ValidateName(release.LauncherVersion);
            foreach (var hash in new[] { release.PackageSha256, release.ExecutableSha256, release.ConfigurationSha256, release.ReadmeSha256 }) Format.ValidateHash(hash);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or JsonException or NullReferenceException or ArgumentException)
        {
            // The InvalidDataException thrown inside the try is not in the filter, so it escapes
            // with its own message. The listed types, including a NullReferenceException from a
            // null field, are rewrapped with the cause kept as InnerException.
            throw new InvalidDataException("Malformed or untrusted launcher release.", exception);
        }
        // The hash covers the whole envelope bytes, not only the extracted payload.
        var manifestHash = Format.Hash(envelope);
        // Null means there is nothing to install, which is distinct from the exception for a bad
        // release. With _currentSequence 7, Sequence 7 gives null, and Sequence 8 gives null only
        // if its hash failed before. Without requireNewer, an older valid release is still
        // returned.
        if (requireNewer && (release.Sequence <= _currentSequence || FailedBefore(manifestHash))) return null;
        return new(release, envelope, manifestHash);
    }

    /// <summary>
    /// Moves the staged file over the destination, keeping the old one at backup when one is
    /// given, and retries for up to ten seconds while the file is still in use.
    /// </summary>
    private static async Task ReplaceAsync(string source, string destination, string? backup, CancellationToken ct = default)
    {
        // Forty attempts with 250 ms waits make up the ten seconds. On the fortieth failure the
        // filter is false, so the exception propagates.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // With no backup, the move overwrites any existing destination. File.Replace needs
                // the destination to exist and throws FileNotFoundException otherwise, which is
                // not retried.
                if (backup is null) File.Move(source, destination, true);
                else File.Replace(source, destination, backup, ignoreMetadataErrors: true);
                return;
            }
            catch (Exception exception) when (attempt < 40 && exception is UnauthorizedAccessException or IOException and not FileNotFoundException and not DirectoryNotFoundException)
            {
                // In the filter, pattern "and" binds tighter than "or", so only
                // UnauthorizedAccessException and IOExceptions other than missing file or
                // directory are retried. Cancelling ct makes the delay throw and ends the retries.
                await Task.Delay(250, ct);
            }
        }
    }
}
