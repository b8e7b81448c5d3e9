/*
 * Tests Installer against Storage, which serves as the HTTP handler behind HttpPatchSource. Each
 * test publishes a signed game release, reads StatusAsync and installs into a fresh temporary
 * root, whose files land under root/game. The checks cover byte counts, chunk reuse, interrupted
 * and resumed installs, tampered data, realm and running-game state, and ranged chunk downloads.
 */
using System.Diagnostics;
using System.Net;
using Brivirio.Patching;

namespace Brivirio.Tests;

public sealed class InstallerTests
{
    private readonly Storage storage = new();
    private readonly string root = Directory.CreateTempSubdirectory("brivirio-install-").FullName;
    /// <summary>
    /// Five mebibytes are enough for world.bin to span several chunks, which the reuse test relies
    /// on.
    /// </summary>
    private readonly byte[] world = Storage.Random(5 * 1024 * 1024, 1);

    private Installer Installer() => new(root, new HttpPatchSource(Storage.BaseUrl, storage), storage.PublicKey, Storage.Channel);

    /// <summary>
    /// Publishes three files as content version s1-101 and returns the manifest hash, which the
    /// tamper test uses as a storage key.
    /// </summary>
    private Task<string> PublishFirstAsync() => storage.PublishGameAsync(
        Storage.Folder(("game.exe", "game"u8.ToArray()), ("data/world.bin", world), ("data/old.txt", "old"u8.ToArray())), "s1-101", 2, "game.exe");

    /// <summary>
    /// Throws on the first report of the named phase, which leaves the install stopped partway
    /// through that phase.
    /// </summary>
    private sealed class Interrupt(string phase) : IProgress<PatchProgress>
    {
        public void Report(PatchProgress value) { if (value.Phase == phase) throw new IOException("Interrupted."); }
    }

    [Fact]
    public async Task FirstInstallIntoAnEmptyFolderIsReadyToPlay()
    {
        await PublishFirstAsync();
        var installer = Installer();
        var status = await installer.StatusAsync();
        // A first install is never automatic; the launcher waits for a click.
        Assert.True(status is { Installed: null, NeedsUpdate: true, CanAutomaticallyInstall: false, Ready: false });
        var result = await installer.InstallAsync(status.Latest);
        // The seven extra bytes are the four of "game" and the three of "old", added to world.bin.
        Assert.Equal(world.Length + 7L, result.DownloadedBytes);
        Assert.Equal(world, File.ReadAllBytes(Path.Combine(root, "game", "data", "world.bin")));
        Assert.True((await installer.StatusAsync()).Ready);
        // No staging folder is left behind after a successful install.
        Assert.False(Directory.Exists(Path.Combine(root, ".patch")));
    }

    [Fact]
    public async Task UpdateReusesChunksOfTheInstalledFilesAndDownloadsOnlyTheChangedOnes()
    {
        await PublishFirstAsync();
        var installer = Installer();
        await installer.InstallAsync((await installer.StatusAsync()).Latest);
        var changed = world.ToArray();
        // Changing one byte near the end should alter only the last chunks of world.bin.
        changed[^10] ^= 0xff;
        await storage.PublishGameAsync(Storage.Folder(("game.exe", "game"u8.ToArray()), ("data/world.bin", changed), ("data/new.txt", "new"u8.ToArray())), "s1-102", 3, "game.exe");
        var status = await installer.StatusAsync();
        Assert.True(status.CanAutomaticallyInstall);
        var result = await installer.InstallAsync(status.Latest);
        Assert.True(result.ReusedBytes > 0);
        // game.exe is unchanged and counts in neither total, so the sum is world.bin's full length
        // plus the three bytes of new.txt.
        Assert.Equal(world.Length + 3L, result.DownloadedBytes + result.ReusedBytes);
        Assert.Equal(changed, File.ReadAllBytes(Path.Combine(root, "game", "data", "world.bin")));
        // Files absent from the new release are removed.
        Assert.False(File.Exists(Path.Combine(root, "game", "data", "old.txt")));
        Assert.Equal("s1-102", (await installer.StatusAsync()).Installed?.ContentVersion);
    }

    [Fact]
    public async Task InterruptedInstallsArePendingAndResume()
    {
        await PublishFirstAsync();
        var installer = Installer();
        var latest = (await installer.StatusAsync()).Latest;
        await Assert.ThrowsAsync<IOException>(() => installer.InstallAsync(latest, new Interrupt("Building")));
        // Every chunk is stored now, so the next attempt downloads nothing.
        await Assert.ThrowsAsync<IOException>(() => installer.InstallAsync(latest, new Interrupt("Installing")));
        var status = await installer.StatusAsync();
        // Unlike a first install, a pending one may resume automatically.
        Assert.True(status is { Pending: true, Installed: null, CanAutomaticallyInstall: true });
        var result = await installer.InstallAsync(latest);
        Assert.Equal(0, result.DownloadedBytes);
        Assert.True((await installer.StatusAsync()).Ready);
    }

    [Fact]
    public async Task TamperedChunksAndManifestsAreRefused()
    {
        var hash = await PublishFirstAsync();
        var installer = Installer();
        var latest = (await installer.StatusAsync()).Latest;
        var chunk = latest.Manifest.Files.Single(f => f.Path == "data/world.bin").Chunks[0];
        var bytes = storage.Read(Format.ChunkKey(chunk.Hash));
        bytes[0] ^= 1;
        storage.Write(Format.ChunkKey(chunk.Hash), bytes);
        // A corrupted chunk fails verification, and no install record is written.
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.InstallAsync(latest));
        Assert.False(File.Exists(Path.Combine(root, "game", ".brivirio-install.json")));

        var envelope = storage.Read(Format.ManifestKey(hash));
        envelope[envelope.Length / 2] ^= 1;
        storage.Write(Format.ManifestKey(hash), envelope);
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.LatestAsync());
        // Storing the altered envelope under its own hash and pointing the channel at it passes
        // the content address, so the refusal must come from the signature.
        storage.Write(Format.ManifestKey(Format.Hash(envelope)), envelope);
        storage.Write(Format.PointerKey(Storage.Channel), Format.Serialize(new ChannelPointer(Format.Hash(envelope))));
        await Assert.ThrowsAsync<InvalidDataException>(() => installer.LatestAsync());
    }

    [Fact]
    public async Task StatusFollowsTheRealmAndTheRunningGame()
    {
        // Copies /bin/sleep as the game, so this test needs a Unix host. The realm stays one
        // version behind the release.
        await storage.PublishGameAsync(Storage.Folder(("bin/sleeper", File.ReadAllBytes("/bin/sleep"))), "s1-101", 2, "bin/sleeper", new RealmVersion("s1-100", 7));
        var installer = Installer();
        var status = await installer.StatusAsync();
        // A realm mismatch blocks automatic installs, yet the explicit install below still
        // succeeds.
        Assert.True(status is { RealmMatches: false, CanAutomaticallyInstall: false });
        await installer.InstallAsync(status.Latest);
        Assert.True((await installer.StatusAsync()) is { Installed: not null, Ready: false, RealmMatches: false });

        storage.Write("channels/live/realm.json", Format.Serialize(new RealmVersion("s1-101", 7)));
        var executable = Path.Combine(root, "game", "bin", "sleeper");
        // The test sets the execute permission before starting the installed copy.
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var game = Process.Start(executable, "30");
        // While the copy runs, status reports a running message and is neither ready nor
        // auto-installable.
        try { Assert.True((await installer.StatusAsync()) is { RunningMessage: not null, Ready: false, CanAutomaticallyInstall: false }); }
        finally { game.Kill(); game.WaitForExit(); }
        Assert.True((await installer.StatusAsync()).Ready);
    }

    [Fact]
    public async Task DownloadsRefuseAWholeBodyForARangeAndResumeAPartial()
    {
        var bytes = Storage.Random(100_000, 2);
        var chunk = new Chunk(Format.Hash(bytes), bytes.Length);
        storage.Write(Format.ChunkKey(chunk.Hash), bytes);
        using var source = new HttpPatchSource(Storage.BaseUrl, storage);
        var partial = Path.Combine(root, "chunk.partial");
        // The partial file holds the first 40,000 bytes, so a resume should request bytes 40000 to
        // 99999 and transfer 60,000 bytes.
        File.WriteAllBytes(partial, bytes[..40_000]);
        var transferred = 0;
        await source.DownloadAsync(chunk, partial, n => transferred += n, CancellationToken.None);
        Assert.Equal(bytes, File.ReadAllBytes(partial));
        Assert.Equal(60_000, transferred);
        Assert.Contains(Format.ChunkKey(chunk.Hash) + " 40000-99999", storage.Requests);

        File.WriteAllBytes(partial, bytes[..40_000]);
        // The server now ignores the range and returns the whole body with status 200. The
        // download is refused, and the partial file keeps its 40,000 bytes.
        storage.Answer = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        await Assert.ThrowsAsync<HttpRequestException>(() => source.DownloadAsync(chunk, partial, _ => { }, CancellationToken.None));
        Assert.Equal(40_000, new FileInfo(partial).Length);
    }
}
