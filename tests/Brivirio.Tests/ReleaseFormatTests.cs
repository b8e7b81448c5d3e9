/*
 * Tests how Format signs and validates game manifests, and how Chunker splits files into
 * content-defined chunks. Release builds a minimal manifest whose first path is the executable and
 * whose files are each one byte long.
 */
using System.Security.Cryptography;
using Brivirio.Patching;

namespace Brivirio.Tests;

public sealed class ReleaseFormatTests
{
    /// <summary>
    /// One static key signs and verifies across every test.
    /// </summary>
    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Every file has fixed 64-character hash strings and a single one-byte chunk, so only the path
    /// and version vary between tests.
    /// </summary>
    private static Manifest Release(params string[] paths) => new(1, "s1-101", 7, "live", 2, paths[0],
        paths.Select(p => new ReleaseFile(p, 1, new string('a', 64), [new Chunk(new string('b', 64), 1)])).ToList());

    [Fact]
    public void ASignedReleaseVerifiesAndAChangedOneDoesNot()
    {
        var envelope = Format.Sign(Release("game.exe", "data/world.bin"), Key);
        // Verification returns the files in their signed order.
        Assert.Equal(["game.exe", "data/world.bin"], Format.Verify(envelope, Key.ExportSubjectPublicKeyInfoPem()).Files.Select(f => f.Path));
        var signed = Format.Read<SignedManifest>(envelope);
        var payload = Convert.FromBase64String(signed.Payload);
        // Changing one payload byte breaks the signature; the next check shows that a different
        // key fails too.
        payload[^3] ^= 1;
        Assert.Throws<InvalidDataException>(() => Format.Verify(Format.Serialize(signed with { Payload = Convert.ToBase64String(payload) }), Key.ExportSubjectPublicKeyInfoPem()));
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.Throws<InvalidDataException>(() => Format.Verify(envelope, other.ExportSubjectPublicKeyInfoPem()));
    }

    /// <summary>
    /// Each path is refused at signing: a parent step, a backslash, a reserved device name, the
    /// install record's name, the building suffix and a segment ending in a dot.
    /// </summary>
    [Theory]
    [InlineData("../game.exe")]
    [InlineData("data\\world.bin")]
    [InlineData("aux.txt")]
    [InlineData(".brivirio-install.json")]
    [InlineData("data/world.bin.brivirio-building")]
    [InlineData("data./world.bin")]
    public void UnsafeReleasePathsAreRefused(string path) =>
        Assert.Throws<InvalidDataException>(() => Format.Sign(Release("game.exe", path), Key));

    [Fact]
    public void NamesSizesAndCollisionsAreChecked()
    {
        // Refused cases: a file used as a folder for another path, a version with a space, a size
        // of 2 for a one-byte chunk, and an executable that is not listed.
        Assert.Throws<InvalidDataException>(() => Format.Sign(Release("game.exe", "game.exe/data"), Key));
        Assert.Throws<InvalidDataException>(() => Format.Sign(Release("game.exe") with { ContentVersion = "s1 101" }, Key));
        var release = Release("game.exe");
        Assert.Throws<InvalidDataException>(() => Format.Sign(release with { Files = [release.Files[0] with { Size = 2 }] }, Key));
        Assert.Throws<InvalidDataException>(() => Format.Sign(release with { Executable = "other.exe" }, Key));
    }

    [Fact]
    public async Task ChunksAreContentDefinedAndRebuildTheFile()
    {
        var bytes = Storage.Random(6 * 1024 * 1024, 5);
        // b.bin is a.bin with 1,000 bytes in front, so later chunk boundaries should line up.
        var folder = Storage.Folder(("a.bin", bytes), ("b.bin", [.. Storage.Random(1000, 6), .. bytes]));
        var stored = new Dictionary<string, byte[]>();
        var a = await Chunker.ScanAsync(Path.Combine(folder, "a.bin"), "a.bin", (chunk, _, data) => { stored[chunk.Hash] = data.ToArray(); return Task.CompletedTask; });
        var b = await Chunker.ScanAsync(Path.Combine(folder, "b.bin"), "b.bin");
        Assert.Equal(Format.Hash(bytes), a.Hash);
        Assert.Equal(bytes, a.Chunks.SelectMany(c => stored[c.Hash]).ToArray());
        // Only the final chunk may fall outside the size range.
        Assert.All(a.Chunks.SkipLast(1), c => Assert.InRange(c.Size, Chunker.Minimum, Chunker.Maximum));
        // Bytes put in front move the boundaries with the content, so later chunks are shared.
        Assert.NotEmpty(a.Chunks.Select(c => c.Hash).Intersect(b.Chunks.Select(c => c.Hash)));
    }
}
