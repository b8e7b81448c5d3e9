namespace Brivirio.Patching;

public sealed record SignedGameRelease(Manifest Manifest, byte[] Envelope, string Hash);

public sealed record GameUpdateStatus(Manifest? Installed, string? InstalledHash, SignedGameRelease Latest, RealmVersion Realm, bool Pending, string? RunningMessage) {
	public bool RealmMatches => Installer.Compatible(Latest.Manifest, Realm);
	public bool NeedsUpdate => InstalledHash != Latest.Hash;
	public bool CanAutomaticallyInstall => RealmMatches && RunningMessage is null && (Installed is not null || Pending) && (NeedsUpdate || Pending);
	public bool Ready => Installed is not null && RealmMatches && !NeedsUpdate && !Pending && RunningMessage is null;
}

public sealed record PatchProgress(string Phase, string File, long Completed, long Total, long Downloaded, long? RemainingDownloadBytes = null);
public sealed record InstallResult(long DownloadedBytes, long ReusedBytes, long InstalledBytes);
