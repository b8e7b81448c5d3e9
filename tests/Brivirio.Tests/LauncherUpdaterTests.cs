/*
 * Tests the launcher self-update path: finding a newer signed release, preparing a job folder,
 * committing, completing or rolling back, and recovery at start. Further tests cover package
 * checks, the canonical executable copy, job cleanup and install-folder resolution. Each test
 * starts from a temporary root holding a stand-alone launcher executable and a trust file from
 * Storage.
 */
using System.Security.Cryptography;
using Brivirio.Launcher;
using Brivirio.Patching;

namespace Brivirio.Tests;

public sealed class LauncherUpdaterTests
{
    private readonly Storage storage = new();
    private readonly string root = Directory.CreateTempSubdirectory("brivirio-launcher-").FullName;
    /// <summary>
    /// The two sizes differ, so byte comparisons show which launcher is on disk.
    /// </summary>
    private readonly byte[] running = Storage.Random(50_000, 3), newer = Storage.Random(60_000, 4);

    public LauncherUpdaterTests()
    {
        File.WriteAllBytes(Path.Combine(root, LauncherUpdater.ExecutableName), running);
        File.WriteAllBytes(Path.Combine(root, "launcher.json"), storage.Trust());
    }

    /// <summary>
    /// The last argument is the running version; a later test shows that version 2 is then not
    /// offered.
    /// </summary>
    private LauncherUpdater Updater() => new(root, Storage.BaseUrl, storage.PublicKey, 1);

    /// <summary>
    /// Publishes version 2 and prepares a job for this test process with a start value of 1,
    /// returning all three for later steps.
    /// </summary>
    private async Task<(LauncherUpdater Updater, string Job, VerifiedLauncherRelease Release)> PrepareAsync()
    {
        storage.PublishLauncher(2, newer, storage.Trust());
        var updater = Updater();
        using var http = new HttpClient(storage);
        var release = await updater.LatestAsync(http, CancellationToken.None);
        return (updater, await updater.PrepareAsync(release!, http, Environment.ProcessId, 1), release!);
    }

    [Fact]
    public async Task LatestVerifiesTheSignedReleaseAndSkipsOnesThatAreNotNewer()
    {
        var published = storage.PublishLauncher(2, newer, storage.Trust());
        using var http = new HttpClient(storage);
        var latest = await Updater().LatestAsync(http, CancellationToken.None);
        Assert.Equal(published, latest?.Release);
        // ManifestHash is the hash of the published latest.json bytes.
        Assert.Equal(Format.Hash(storage.Read("chunks/launcher/latest.json")), latest?.ManifestHash);
        Assert.Null(await new LauncherUpdater(root, Storage.BaseUrl, storage.PublicKey, 2).LatestAsync(http, CancellationToken.None));

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A release signed with a different key is refused.
        storage.Write("chunks/launcher/latest.json", storage.Sign(published, other));
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater().LatestAsync(http, CancellationToken.None));
        // A correctly signed release whose download URL points at another host is still refused.
        storage.Write("chunks/launcher/latest.json", storage.Sign(published with { DownloadUrl = "https://elsewhere.test/launcher.zip" }));
        await Assert.ThrowsAsync<InvalidDataException>(() => Updater().LatestAsync(http, CancellationToken.None));
    }

    [Fact]
    public async Task PrepareCommitAndCompleteReplaceTheLauncher()
    {
        var (updater, job, release) = await PrepareAsync();
        await updater.CommitAsync(job);
        Assert.Equal(newer, File.ReadAllBytes(updater.Executable));
        // The commit keeps the running launcher as a backup inside the job folder.
        Assert.Equal(running, File.ReadAllBytes(Path.Combine(job, "backup", LauncherUpdater.ExecutableName)));
        await updater.CompleteAsync(job);
        Assert.Equal("complete", (await LauncherExecutableMigration.ReadJournalAsync(job)).State);
        // Completion stores the release envelope as proof, keyed by the executable's SHA-256.
        Assert.Equal(release.Envelope, File.ReadAllBytes(updater.InstalledProofPath(release.Release.ExecutableSha256)));
    }

    [Fact]
    public async Task CommitRefusesALauncherOrConfigurationChangedSincePrepare()
    {
        var (updater, job, _) = await PrepareAsync();
        // Changing either the trust file or the executable after prepare makes the commit fail,
        // and no journal is written.
        File.WriteAllBytes(Path.Combine(root, "launcher.json"), storage.Trust("https://storage.test/other/"));
        await Assert.ThrowsAsync<IOException>(() => updater.CommitAsync(job));
        File.WriteAllBytes(Path.Combine(root, "launcher.json"), storage.Trust());
        File.WriteAllBytes(updater.Executable, newer);
        await Assert.ThrowsAsync<IOException>(() => updater.CommitAsync(job));
        Assert.False(File.Exists(Path.Combine(job, "journal.json")));
    }

    [Fact]
    public async Task RollbackRestoresTheOriginalAndTheFailedReleaseIsNotOfferedAgain()
    {
        var (updater, job, release) = await PrepareAsync();
        await updater.CommitAsync(job);
        await updater.RollbackAsync(job);
        Assert.Equal(running, File.ReadAllBytes(updater.Executable));
        // A rolled-back release is recorded as failed, so LatestAsync no longer offers it.
        Assert.True(updater.FailedBefore(release.ManifestHash));
        using var http = new HttpClient(storage);
        Assert.Null(await updater.LatestAsync(http, CancellationToken.None));
    }

    [Fact]
    public async Task RecoveryAtStartRollsBackAJobWhoseHostDied()
    {
        var (updater, job, _) = await PrepareAsync();
        await updater.CommitAsync(job);
        // The journal is rewritten in the applying state, as a host that died mid-apply would
        // leave it.
        Format.AtomicWrite(Path.Combine(job, "journal.json"), Format.Serialize(new LauncherUpdateJournal("applying", int.MaxValue, 1)));
        var baseDirectory = AppContext.BaseDirectory;
        // RecoverAsync finds the launcher folder through the base directory, so the test points it
        // at root and restores it afterwards.
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", root + Path.DirectorySeparatorChar);
        try { await LauncherSelfUpdate.RecoverAsync(); }
        finally { AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory); }
        Assert.Equal(running, File.ReadAllBytes(updater.Executable));
        Assert.Equal("rolled-back", (await LauncherExecutableMigration.ReadJournalAsync(job)).State);
        // Rollback also removes the downloaded package.
        Assert.False(File.Exists(Path.Combine(job, "package.zip")));
    }

    [Fact]
    public async Task ExtractionRefusesAFourthEntryAndAConfigurationThatMovesTrust()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The three packages carry an extra file, a trust file with a different public key, and a
        // trust file with a different base URL; each is refused.
        foreach (var release in new[]
                 {
                     storage.PublishLauncher(2, newer, storage.Trust(), "extra.dll"),
                     storage.PublishLauncher(2, newer, storage.Trust(publicKey: other.ExportSubjectPublicKeyInfoPem())),
                     storage.PublishLauncher(2, newer, storage.Trust("https://elsewhere.test/"))
                 })
        {
            var job = Path.Combine(Updater().Work, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(job);
            // The storage key is the download URL's path without its leading slash.
            File.WriteAllBytes(Path.Combine(job, "package.zip"), storage.Read(new Uri(release.DownloadUrl).AbsolutePath.TrimStart('/')));
            await Assert.ThrowsAsync<InvalidDataException>(() => Updater().ExtractVerifiedAsync(job, release));
        }
    }

    [Fact]
    public async Task TheCanonicalExecutableIsCopiedOnceAndAForeignOneRefused()
    {
        var canonical = await Updater().EnsureCanonicalExecutableAsync();
        Assert.Equal(running, File.ReadAllBytes(canonical));
        // A second call returns the same path instead of copying again.
        Assert.Equal(canonical, await Updater().EnsureCanonicalExecutableAsync());
        File.WriteAllBytes(canonical, newer);
        // Once the canonical copy's bytes differ, the call refuses with an IOException.
        await Assert.ThrowsAsync<IOException>(() => Updater().EnsureCanonicalExecutableAsync());
    }

    [Fact]
    public void DeleteJobLeavesAFolderHoldingAFileItDoesNotKnow()
    {
        var job = Path.Combine(Updater().Work, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(job);
        File.WriteAllText(Path.Combine(job, "plan.json"), "{}");
        File.WriteAllText(Path.Combine(job, "notes.txt"), "mine");
        Updater().DeleteJob(job);
        // A file the job does not know keeps the whole folder; once it is gone, the folder is
        // deleted.
        Assert.True(File.Exists(Path.Combine(job, "notes.txt")));
        File.Delete(Path.Combine(job, "notes.txt"));
        Updater().DeleteJob(job);
        Assert.False(Directory.Exists(job));
    }

    [Fact]
    public void TheSavedDefaultFolderIsKeptOnlyWhileItHoldsAnInstallation()
    {
        var localData = Directory.CreateTempSubdirectory("brivirio-local-").FullName;
        var recorded = Path.Combine(localData, "Brivirio");
        // With nothing saved, the launcher folder is used.
        Assert.Equal(root, InstallationLocation.Resolve(root, localData, null));
        // A saved default folder without a game subfolder falls back to the launcher folder.
        Assert.Equal(root, InstallationLocation.Resolve(root, localData, recorded));
        Directory.CreateDirectory(Path.Combine(recorded, "game"));
        // Once the default folder holds a game subfolder, it is kept.
        Assert.Equal(recorded, InstallationLocation.Resolve(root, localData, recorded));
        // A saved folder other than the default is returned even without a game subfolder.
        Assert.Equal(Path.Combine(localData, "Elsewhere"), InstallationLocation.Resolve(root, localData, Path.Combine(localData, "Elsewhere")));
    }
}
