/*
 * Signs, verifies and fetches a channel's release notes feed. ReleaseNotesFormat checks the feed's
 * shape and text bounds, and wraps the serialized feed with a SHA-256 ECDSA signature in a
 * SignedManifest envelope. On reading, it applies the size cap, checks the signature and runs the
 * same validation. ReleaseNotesClient loads a verified saved copy and downloads the latest feed
 * over HTTPS. It keeps a download only if its revision does not go backwards, holds it in memory
 * and writes it to the cache file, with one semaphore serializing every path that touches the
 * in-memory notes.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Brivirio.Patching;
public sealed record ReleaseNote(string ContentVersion, long GameSequence, DateTimeOffset PublishedUtc, string Title, string FeatureTitle, string Summary, string[] Highlights, ReleaseNotesSection[] Sections);
public sealed record ReleaseNotesFeed(int Schema, string ArtifactType, string Channel, long Revision, DateTimeOffset PublishedUtc, ReleaseNote[] Articles);
/// <summary>
/// Envelope holds the exact signed bytes, and Hash is computed over them; revision keys and
/// successor checks both compare that hash.
/// </summary>
public sealed record VerifiedReleaseNotes(ReleaseNotesFeed Feed, byte[] Envelope, string Hash);
/// <summary>
/// SavedCopy is true when the notes come from memory or disk rather than a fresh download, and
/// Notes is null when no valid notes are known.
/// </summary>
public sealed record ReleaseNotesResult(VerifiedReleaseNotes? Notes, bool SavedCopy);
public static class ReleaseNotesFormat
{
    /// <summary>
    /// This 256 KiB cap applies to signed envelopes, to cache files before they are read and to
    /// downloads while they stream.
    /// </summary>
    public const int MaximumBytes = 256 * 1024;
    public const string ArtifactType = "brivirio-release-notes";
    public static string LatestKey(string channel)
    {
        Format.ValidateName(channel);
        return $"chunks/news/{channel}/latest.json";
    }
    /// <summary>
    /// The hash in the key keeps two different feeds that claim the same revision apart, for
    /// example revisions/7-&lt;hash&gt;.json.
    /// </summary>
    public static string RevisionKey(VerifiedReleaseNotes notes) => $"chunks/news/{notes.Feed.Channel}/revisions/{notes.Feed.Revision}-{notes.Hash}.json";
    public static void Validate(ReleaseNotesFeed feed, string channel)
    {
        Format.ValidateName(channel);
        // The feed's Channel must equal the caller's expected channel, so a feed signed for one
        // channel is rejected when read for another.
        if (feed.Schema != 1 || feed.ArtifactType != ArtifactType || feed.Channel != channel || feed.Revision <= 0 || feed.PublishedUtc == default ||
            feed.Articles is not { Length: > 0 and <= 24 }) throw new InvalidDataException("Unsupported release notes feed.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        // Starting at long.MaxValue lets the first article pass, and each later GameSequence must
        // then be strictly lower; for example 12, 9, 4 passes but 12, 12 fails.
        var previous = long.MaxValue;
        foreach (var article in feed.Articles)
        {
            if (article is null) throw new InvalidDataException("Missing release article.");
            Format.ValidateName(article.ContentVersion);
            // ContentVersion must be unique within the feed, and no article may be published later
            // than the feed itself.
            if (!names.Add(article.ContentVersion) || article.GameSequence < 1 || article.GameSequence >= previous ||
                article.PublishedUtc == default || article.PublishedUtc > feed.PublishedUtc ||
                article.Sections is not { Length: > 0 and <= 12 }) throw new InvalidDataException("Invalid release article order or identity.");
            previous = article.GameSequence;
            Text(article.Title, 160); Text(article.FeatureTitle, 180); Text(article.Summary, 600);
            Texts(article.Highlights, 6, 400, true);
            foreach (var section in article.Sections)
            {
                if (section is null) throw new InvalidDataException("Missing notes section.");
                Text(section.Heading, 100); Texts(section.Paragraphs, 8, 1600); Texts(section.Bullets, 16, 1200);
                // Either Paragraphs or Bullets may be empty, but not both.
                if (section.Paragraphs.Length + section.Bullets.Length == 0) throw new InvalidDataException("Empty notes section.");
            }
        }
    }
    static void Text(string value, int maximum)
    {
        // Newlines and tabs count as control characters, so multi-line text is rejected.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum || value.Any(char.IsControl))
            throw new InvalidDataException("Notes must contain bounded, plain text.");
    }
    /// <summary>
    /// A null list always fails, while an empty list passes unless required is set, as it is for
    /// Highlights.
    /// </summary>
    static void Texts(string[]? values, int maximum, int length, bool required = false)
    {
        if (values is null || values.Length > maximum || required && values.Length == 0)
            throw new InvalidDataException("Invalid notes list.");
        foreach (var value in values) Text(value, length);
    }
    public static byte[] Sign(ReleaseNotesFeed feed, ECDsa key)
    {
        // Validation uses the feed's own channel, so a feed that would fail Verify's checks is
        // never signed.
        Validate(feed, feed.Channel);
        if (key.KeySize != 256) throw new InvalidDataException("Notes require the existing P-256 signing key.");
        var payload = Format.Serialize(feed);
        var envelope = Format.Serialize(new SignedManifest(Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256))));
        // Base64 grows the payload by about a third, so a feed can pass Validate and still exceed
        // the cap once enveloped.
        if (envelope.Length > MaximumBytes) throw new InvalidDataException("Notes feed is too large.");
        return envelope;
    }
    /// <summary>
    /// Size cap, signature, then Validate; every failure is an InvalidDataException.
    /// </summary>
    public static VerifiedReleaseNotes Verify(byte[] envelope, string publicKey, string channel)
    {
        if (envelope.Length > MaximumBytes) throw new InvalidDataException("Notes feed is too large.");
        try
        {
            var feed = Format.Read<ReleaseNotesFeed>(Format.SignedPayload(envelope, publicKey));
            Validate(feed, channel);
            return new(feed, envelope, Format.Hash(envelope));
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or JsonException or NullReferenceException or ArgumentException)
        {
            // Only the listed exception types are wrapped here; any other exception type leaves
            // Verify unchanged.
            throw new InvalidDataException("Malformed or untrusted release notes.", exception);
        }
    }
    /// <summary>
    /// A null previous accepts any next feed. Otherwise, with previous at revision 5, revision 4 is
    /// rejected and revision 5 with a different hash is rejected. Revision 5 with the same hash
    /// passes, as does revision 6.
    /// </summary>
    public static void CheckSuccessor(VerifiedReleaseNotes? previous, VerifiedReleaseNotes next)
    {
        if (previous is not null && (next.Feed.Revision < previous.Feed.Revision ||
            next.Feed.Revision == previous.Feed.Revision && next.Hash != previous.Hash))
            throw new InvalidDataException("Notes rollback or conflicting revision rejected.");
    }
}
public sealed class ReleaseNotesClient
{
    /// <summary>
    /// refresh is a one-slot semaphore that lets one caller at a time read or replace newest and
    /// the cache file.
    /// </summary>
    string cachePath, patchBaseUrl, publicKey, channel; readonly SemaphoreSlim refresh = new(1, 1);
    /// <summary>
    /// newest is replaced only by a copy that passes CheckSuccessor against it, or adopted from the
    /// cache while it is still null.
    /// </summary>
    VerifiedReleaseNotes? newest;
    public ReleaseNotesClient(string cachePath, string patchBaseUrl, string publicKey, string channel) =>
        (this.cachePath, this.patchBaseUrl, this.publicKey, this.channel) = (cachePath, patchBaseUrl, publicKey, channel);
    VerifiedReleaseNotes? Cached()
    {
        try
        {
            Format.NoLinks(cachePath);
            // A missing, oversized or reparse-point cache file counts as having no saved copy.
            if (!File.Exists(cachePath) || new FileInfo(cachePath).Length > ReleaseNotesFormat.MaximumBytes ||
                (File.GetAttributes(cachePath) & FileAttributes.ReparsePoint) != 0) return null;
            // Read and verification errors also yield null, so a corrupt cache falls back to
            // nothing instead of throwing.
            return ReleaseNotesFormat.Verify(File.ReadAllBytes(cachePath), publicKey, channel);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }
    VerifiedReleaseNotes? Known()
    {
        var cached = Cached();
        // While newest is null, whatever the cache holds is adopted, including null, so a later
        // call reads the file again.
        if (newest is null) return newest = cached;
        if (cached is not null)
        {
            // A cached copy that fails CheckSuccessor is ignored and newest stays as it was.
            try { ReleaseNotesFormat.CheckSuccessor(newest, cached); newest = cached; } catch (InvalidDataException) { }
        }
        return newest;
    }
    public ReleaseNotesResult ReadSaved()
    {
        // Waits for a running refresh, so the saved copy it reads cannot replace newer notes the
        // refresh is storing.
        refresh.Wait();
        try { return new(Known(), true); }
        finally { refresh.Release(); }
    }
    public async Task<ReleaseNotesResult> RefreshAsync(HttpClient http, CancellationToken ct)
    {
        await refresh.WaitAsync(ct);
        try { return await RefreshCoreAsync(http, ct); }
        finally { refresh.Release(); }
    }
    async Task<ReleaseNotesResult> RefreshCoreAsync(HttpClient http, CancellationToken ct)
    {
        // This value is both the baseline for the rollback check and the result returned on every
        // handled failure.
        var cached = Known();
        try
        {
            // The trailing slash makes the relative key resolve beneath the base path instead of
            // replacing its last segment.
            var source = new Uri(patchBaseUrl.TrimEnd('/') + "/");
            if (source.Scheme != Uri.UriSchemeHttps || source.UserInfo.Length != 0 || source.Query.Length != 0 || source.Fragment.Length != 0)
                throw new InvalidDataException("Release notes require the trusted HTTPS source.");
            var key = ReleaseNotesFormat.LatestKey(channel);
            using var response = await http.GetAsync(new Uri(source, key), HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // The declared length is only an early check; the loop below counts bytes as well,
            // since the header can be absent.
            if (response.Content.Headers.ContentLength > ReleaseNotesFormat.MaximumBytes) throw new InvalidDataException("Notes feed is too large.");
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            using var output = new MemoryStream();
            var buffer = new byte[8192]; int count;
            while ((count = await input.ReadAsync(buffer, ct)) > 0)
            {
                // For example, 258,000 bytes already held plus an 8,192-byte read exceeds 262,144,
                // and the download stops.
                if (output.Length + count > ReleaseNotesFormat.MaximumBytes) throw new InvalidDataException("Notes feed is too large.");
                output.Write(buffer, 0, count);
            }
            var notes = ReleaseNotesFormat.Verify(output.ToArray(), publicKey, channel);
            ReleaseNotesFormat.CheckSuccessor(cached, notes);
            // newest is set before the cache write, so the new notes stay in memory even when the
            // ignored write fails.
            newest = notes;
            try { Format.NoLinks(cachePath); Format.AtomicWrite(cachePath, notes.Envelope); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            // Cancellation through ct propagates to the caller, while a cancellation not caused by
            // ct, such as a client timeout, returns the known notes instead.
            return new(notes, false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return new(cached, true); }
        catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or UriFormatException) { return new(cached, true); }
    }
}
