/*
 * Tests ReleaseNotesClient and ReleaseNotesFormat against Storage. The client fetches, verifies
 * and caches the signed feed, and falls back to its saved copy when offline or when given an
 * older, conflicting or badly signed feed. The tests also cover the feed's validation rules.
 * Article and Feed build the test data, and Publish signs with the storage key unless another key
 * is given.
 */
using System.Security.Cryptography;
using Brivirio.Patching;

namespace Brivirio.Tests;

public sealed class ReleaseNotesTests
{
    private readonly Storage storage = new();
    private readonly string cache = Path.Combine(Directory.CreateTempSubdirectory("brivirio-notes-").FullName, "notes.json");

    private static ReleaseNote Article(string version, long sequence, string title = "Harbour Watch") =>
        new(version, sequence, new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero), title, "The harbour wall holds.", "Raids are answered.",
            ["A new quest line"], [new ReleaseNotesSection("New", ["The watch recruits."], [])]);

    private static ReleaseNotesFeed Feed(long revision, params ReleaseNote[] articles) =>
        new(1, ReleaseNotesFormat.ArtifactType, Storage.Channel, revision, new DateTimeOffset(2026, 12, 10, 0, 0, 0, TimeSpan.Zero), articles);

    private void Publish(ReleaseNotesFeed feed, ECDsa? key = null) =>
        storage.Write(ReleaseNotesFormat.LatestKey(Storage.Channel), ReleaseNotesFormat.Sign(feed, key ?? storage.Key));

    /// <summary>
    /// The cache path is per test instance, so each test starts without a saved copy.
    /// </summary>
    private ReleaseNotesClient Client() => new(cache, Storage.BaseUrl, storage.PublicKey, Storage.Channel);

    [Fact]
    public async Task RefreshVerifiesReturnsAndSavesTheNotes()
    {
        Publish(Feed(1, Article("s1-101", 2), Article("s1-100", 1)));
        var result = await Client().RefreshAsync(new HttpClient(storage), CancellationToken.None);
        // A fresh download is not reported as the saved copy.
        Assert.False(result.SavedCopy);
        Assert.Equal(["s1-101", "s1-100"], result.Notes!.Feed.Articles.Select(a => a.ContentVersion));
        // The hash is taken over the signed envelope bytes.
        Assert.Equal(Format.Hash(result.Notes.Envelope), result.Notes.Hash);
        Assert.Equal(result.Notes.Hash, Client().ReadSaved().Notes?.Hash);

        // Every request now throws, so the client falls back to the cached copy.
        storage.Answer = _ => throw new HttpRequestException("Offline.");
        var offline = await Client().RefreshAsync(new HttpClient(storage), CancellationToken.None);
        Assert.True(offline.SavedCopy);
        Assert.Equal(result.Notes.Hash, offline.Notes?.Hash);
    }

    [Fact]
    public async Task OlderOrConflictingRevisionsAreRefusedAndTheNewerCopyKept()
    {
        var client = Client();
        using var http = new HttpClient(storage);
        Publish(Feed(2, Article("s1-101", 2)));
        var newer = (await client.RefreshAsync(http, CancellationToken.None)).Notes!;
        Publish(Feed(1, Article("s1-100", 1)));
        // A lower revision is ignored, and the newer copy is returned.
        Assert.Equal(newer.Hash, (await client.RefreshAsync(http, CancellationToken.None)).Notes?.Hash);
        Publish(Feed(2, Article("s1-101", 2, "Another title")));
        // Same revision but different content is treated as a conflict: the saved copy is
        // returned, and the cache is unchanged.
        var conflicting = await client.RefreshAsync(http, CancellationToken.None);
        Assert.True(conflicting.SavedCopy);
        Assert.Equal(newer.Hash, conflicting.Notes?.Hash);
        Assert.Equal(newer.Hash, Client().ReadSaved().Notes?.Hash);
    }

    [Fact]
    public async Task FeedsForAnotherChannelOrWithABadSignatureAreRefused()
    {
        using var http = new HttpClient(storage);
        Publish(Feed(1, Article("s1-101", 2)) with { Channel = "beta" });
        // A feed for another channel gives no notes, and Verify rejects it with an
        // InvalidDataException.
        Assert.Null((await Client().RefreshAsync(http, CancellationToken.None)).Notes);
        Assert.Throws<InvalidDataException>(() => ReleaseNotesFormat.Verify(storage.Read(ReleaseNotesFormat.LatestKey(Storage.Channel)), storage.PublicKey, Storage.Channel));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Publish(Feed(1, Article("s1-101", 2)), other);
        var result = await Client().RefreshAsync(http, CancellationToken.None);
        // A bad signature gives no notes but still reports the saved-copy path.
        Assert.True(result is { Notes: null, SavedCopy: true });
    }

    [Fact]
    public void ValidateKeepsFeedsOrderedUniqueBoundedAndNonEmpty()
    {
        ReleaseNotesFormat.Validate(Feed(1, Article("s1-102", 3), Article("s1-101", 2)), Storage.Channel);
        // Articles must be in descending order, their versions must be unique, a 161-character
        // title is too long, and sections must not be empty.
        Assert.Throws<InvalidDataException>(() => ReleaseNotesFormat.Validate(Feed(1, Article("s1-101", 2), Article("s1-102", 3)), Storage.Channel));
        Assert.Throws<InvalidDataException>(() => ReleaseNotesFormat.Validate(Feed(1, Article("s1-101", 3), Article("s1-101", 2)), Storage.Channel));
        Assert.Throws<InvalidDataException>(() => ReleaseNotesFormat.Validate(Feed(1, Article("s1-101", 2, new string('x', 161))), Storage.Channel));
        Assert.Throws<InvalidDataException>(() => ReleaseNotesFormat.Validate(Feed(1, Article("s1-101", 2) with { Sections = [new ReleaseNotesSection("New", [], [])] }), Storage.Channel));
        // A feed of 24 articles, each with 12 sections of eight 1,600-character items, or about
        // 3.7 million characters, is refused at signing.
        var large = Enumerable.Range(0, 24).Select(i => Article("s1-" + (200 - i), 200 - i) with
            { Sections = Enumerable.Range(0, 12).Select(_ => new ReleaseNotesSection("New", Enumerable.Repeat(new string('x', 1600), 8).ToArray(), [])).ToArray() });
        Assert.Throws<InvalidDataException>(() => ReleaseNotesFormat.Sign(Feed(1, large.ToArray()), storage.Key));
    }
}
