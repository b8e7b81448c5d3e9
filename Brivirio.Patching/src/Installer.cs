/*
 * Installs signed game releases from an IPatchSource into Root/game, with a content-addressed
 * chunk store, a stage folder and a transaction file under Root/.patch. LatestAsync resolves the
 * channel pointer to a verified manifest, and StatusAsync compares it with the signed record of
 * the installed release. InstallAsync runs in phases: checking existing files, reusing chunks from
 * installed files, downloading the rest, building and verifying staged files, then moving them
 * into game/. The transaction file marks the install pending until the new record is written, and
 * a rerun resumes from files already in place or staged.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Brivirio.Patching;

public sealed record SignedGameRelease(Manifest Manifest, byte[] Envelope, string Hash);

public sealed record GameUpdateStatus(Manifest? Installed, string? InstalledHash, SignedGameRelease Latest, RealmVersion Realm, bool Pending, string? RunningMessage) {
	public bool RealmMatches => Installer.Compatible(Latest.Manifest, Realm);
	/// <summary>
	/// Both hashes are of the signed manifest envelope, so any new release counts as an update even
	/// if its files are identical.
	/// </summary>
	public bool NeedsUpdate => InstalledHash != Latest.Hash;
	/// <summary>
	/// An interrupted first install, with no record yet, still qualifies through Pending, and a
	/// pending transaction forces an install even when the hashes already agree.
	/// </summary>
	public bool CanAutomaticallyInstall => RealmMatches && RunningMessage is null && (Installed is not null || Pending) && (NeedsUpdate || Pending);
	public bool Ready => Installed is not null && RealmMatches && !NeedsUpdate && !Pending && RunningMessage is null;
}

public sealed record PatchProgress(string Phase, string File, long Completed, long Total, long Downloaded, long? RemainingDownloadBytes = null);
public sealed record InstallResult(long DownloadedBytes, long ReusedBytes, long InstalledBytes);

/// <summary>
/// Installs the game under Root: files in game/, chunks, staged files and the transaction under .patch/.
/// </summary>
public sealed class Installer {
	readonly IPatchSource source;
	readonly string publicKey, channel;
	public Installer(string root, IPatchSource source, string publicKey, string channel) {
		Format.ValidateName(channel);
		// Root is made absolute once, so every path derived from it is absolute too.
		Root = Path.GetFullPath(root); this.source = source; this.publicKey = publicKey; this.channel = channel;
	}
	public string Root { get; }
	public string Game => Path.Combine(Root, "game");
	string Patch => Path.Combine(Root, ".patch");
	string Chunks => Path.Combine(Patch, "chunks");
	string Stage => Path.Combine(Patch, "stage");
	string TransactionPath => Path.Combine(Patch, "transaction.json");
	string RecordPath => Path.Combine(Game, ".brivirio-install.json");
	string ChunkPath(string hash) => Path.Combine(Chunks, hash);

	public static async Task<string> HashFileAsync(string path, CancellationToken ct = default) {
		using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
		return Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct));
	}

	/// <summary>The inside counterpart of Format.NoLinks: nothing inside the folder tree may be a link or reparse point.</summary>
	public static void CheckTree(string path) {
		if (!Directory.Exists(path)) return;
		foreach (var entry in new DirectoryInfo(path).EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
			if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked installation paths are not supported.");
	}

	/// <summary>
	/// A release fits a realm only when both its content and protocol versions match.
	/// </summary>
	public static bool Compatible(Manifest manifest, RealmVersion realm) => new RealmVersion(manifest.ContentVersion, manifest.ProtocolVersion) == realm;

	/// <summary>The release the channel pointer names, verified with the pinned key.</summary>
	public async Task<SignedGameRelease> LatestAsync(CancellationToken ct = default) {
		var pointer = Format.Read<ChannelPointer>(await source.ReadAsync(Format.PointerKey(channel), 65_536, ct));
		Format.ValidateHash(pointer.ManifestHash);
		var envelope = await source.ReadAsync(Format.ManifestKey(pointer.ManifestHash), 32 * 1024 * 1024, ct);
		// The envelope fetched by the pointer's hash is rehashed and must match before its
		// signature and channel are checked.
		if (Format.Hash(envelope) != pointer.ManifestHash) throw new InvalidDataException("Release manifest does not match its channel pointer.");
		var manifest = Format.Verify(envelope, publicKey);
		if (manifest.Channel != channel) throw new InvalidDataException("Release belongs to another channel.");
		return new(manifest, envelope, pointer.ManifestHash);
	}

	public async Task<GameUpdateStatus> StatusAsync(CancellationToken ct = default) {
		var latest = await LatestAsync(ct);
		var realm = Format.Read<RealmVersion>(await source.ReadAsync("channels/" + channel + "/realm.json", 65_536, ct));
		var installed = Installed();
		// With nothing installed, the latest manifest supplies the executable path to look for.
		var running = Running(installed?.Manifest ?? latest.Manifest) ? "Stonewake is running." : null;
		return new(installed?.Manifest, installed?.Hash, latest, realm, File.Exists(TransactionPath), running);
	}

	(Manifest Manifest, string Hash)? Installed() {
		// The record is the signed envelope itself, so its hash is comparable with the pointer's
		// manifest hash, and its signature is checked again on every read.
		Format.NoLinks(Game);
		if (!File.Exists(RecordPath)) return null;
		var envelope = File.ReadAllBytes(RecordPath);
		return (Format.Verify(envelope, publicKey), Format.Hash(envelope));
	}

	/// <summary>
	/// Processes are found by file name without extension, then matched on their full main-module
	/// path ignoring case; processes whose module cannot be read are skipped.
	/// </summary>
	bool Running(Manifest manifest) {
		var executable = Format.Under(Game, manifest.Executable);
		foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
			using (process) {
				try { if (string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase)) return true; }
				catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
			}
		return false;
	}

	/// <summary>
	/// Size is compared first, so a file of the wrong size is rejected without being read.
	/// </summary>
	static async Task<bool> MatchesAsync(string path, ReleaseFile file, CancellationToken ct) =>
		File.Exists(path) && new FileInfo(path).Length == file.Size && await HashFileAsync(path, ct) == file.Hash;

	public async Task<InstallResult> InstallAsync(SignedGameRelease release, IProgress<PatchProgress>? progress = null, CancellationToken ct = default) {
		var manifest = release.Manifest;
		Directory.CreateDirectory(Game); Directory.CreateDirectory(Chunks); Directory.CreateDirectory(Stage);
		// Every entry under game/ and .patch is checked for reparse points before anything there
		// is read or written.
		Format.NoLinks(Root); CheckTree(Game); CheckTree(Patch);
		var installed = Installed();
		long total = manifest.Files.Sum(f => f.Size), done = 0;
		// Files already in place stay; files staged by an interrupted install stay staged.
		var build = new List<ReleaseFile>();
		// Each file ends up correct in game/ (any leftover staged copy removed), correctly staged
		// by an earlier run, or listed in build.
		foreach (var file in manifest.Files) {
			progress?.Report(new("Checking", file.Path, done, total, 0));
			var staged = Format.Under(Stage, file.Path);
			if (await MatchesAsync(Format.Under(Game, file.Path), file, ct)) { if (File.Exists(staged)) File.Delete(staged); }
			else if (!await MatchesAsync(staged, file, ct)) build.Add(file);
			done += file.Size;
		}
		// A chunk shared by several files is fetched and stored once, and wanted holds only those
		// absent from the chunk store.
		var needed = build.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash).ToList();
		var wanted = needed.Where(c => !File.Exists(ChunkPath(c.Hash))).ToDictionary(c => c.Hash);
		// Missing chunks that the installed files still hold are taken from them.
		if (installed is { } old)
			foreach (var file in old.Manifest.Files) {
				var path = Format.Under(Game, file.Path);
				// An old file is rescanned only if its old manifest lists a still-wanted chunk,
				// and remaining files are skipped once nothing is wanted.
				if (wanted.Count == 0 || !file.Chunks.Any(c => wanted.ContainsKey(c.Hash)) || !File.Exists(path)) continue;
				await Chunker.ScanAsync(path, file.Path, (chunk, _, bytes) => {
					// Rechunking the file's real bytes stores a chunk only if current content
					// still hashes to it; Remove writes each once, and ToArray copies out of the
					// chunker's reused buffer.
					if (wanted.Remove(chunk.Hash)) Format.AtomicWrite(ChunkPath(chunk.Hash), bytes.ToArray());
					return Task.CompletedTask;
				}, ct);
			}
		var missing = needed.Where(c => !File.Exists(ChunkPath(c.Hash))).ToList();
		long reused = needed.Sum(c => (long)c.Size) - missing.Sum(c => (long)c.Size), downloaded = 0;
		// Bytes already in a .partial file count as fetched, so a 4 MiB chunk with 1 MiB left from
		// a cut-short download adds 3 MiB.
		long remaining = missing.Sum(c => c.Size - (File.Exists(ChunkPath(c.Hash) + ".partial") ? new FileInfo(ChunkPath(c.Hash) + ".partial").Length : 0));
		foreach (var chunk in missing) {
			var partial = ChunkPath(chunk.Hash) + ".partial";
			// Only invalid data discards the partial file; any other failure leaves it for the
			// next attempt.
			try {
				await source.DownloadAsync(chunk, partial, n => {
					downloaded += n; remaining -= n;
					progress?.Report(new("Downloading", chunk.Hash, downloaded, downloaded + remaining, downloaded, remaining));
				}, ct);
			}
			catch (InvalidDataException) { File.Delete(partial); throw; }
			// The chunk takes its hash name only when complete, so an existing ChunkPath means a
			// finished chunk.
			File.Move(partial, ChunkPath(chunk.Hash), true);
		}
		// From here progress counts against the total size of rebuilt files only.
		done = 0; total = build.Sum(f => f.Size);
		foreach (var file in build) {
			progress?.Report(new("Building", file.Path, done, total, downloaded));
			var staged = Format.Under(Stage, file.Path);
			var building = staged + ".brivirio-building";
			Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
			using (var output = new FileStream(building, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous)) {
				foreach (var chunk in file.Chunks) {
					using var input = new FileStream(ChunkPath(chunk.Hash), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous);
					await input.CopyToAsync(output, ct);
				}
				// Flush(true) forces the built file to disk before it is hashed and renamed.
				output.Flush(true);
			}
			if (await HashFileAsync(building, ct) != file.Hash) {
				// A damaged stored chunk is dropped so that the next attempt downloads it again.
				File.Delete(building);
				// Every chunk of the file goes, since the whole-file hash cannot tell which one
				// was bad.
				foreach (var chunk in file.Chunks) File.Delete(ChunkPath(chunk.Hash));
				throw new InvalidDataException("Built file does not match the release: " + file.Path);
			}
			// A staged file has its final name only after passing the hash check, which is why the
			// checking phase can trust it on a rerun.
			File.Move(building, staged, true);
			done += file.Size;
		}
		// From here the install is pending until the record is written: staged files move into game/.
		Format.AtomicWrite(TransactionPath, Format.Serialize(new Transaction(release.Hash)));
		long moved = 0;
		// If this loop stops midway, a rerun finds moved files matching in game/ and the rest
		// matching in stage, so it moves only what is left while StatusAsync reports Pending.
		foreach (var file in manifest.Files) {
			var staged = Format.Under(Stage, file.Path);
			// Files already correct in game/ were never staged, so moved counts only replaced
			// bytes.
			if (!File.Exists(staged)) continue;
			progress?.Report(new("Installing", file.Path, moved, total, downloaded));
			var target = Format.Under(Game, file.Path);
			Directory.CreateDirectory(Path.GetDirectoryName(target)!);
			File.Move(staged, target, true);
			moved += file.Size;
		}
		// Files of the previous release whose paths, ignoring case, are absent from the new
		// manifest are deleted from game/.
		var paths = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		if (installed is { } previous)
			foreach (var path in previous.Manifest.Files.Where(f => !paths.Contains(f.Path)).Select(f => Format.Under(Game, f.Path)))
				if (File.Exists(path)) File.Delete(path);
		// Writing the new envelope as the record is what makes Installed and NeedsUpdate see the
		// new release.
		Format.AtomicWrite(RecordPath, release.Envelope);
		// Only an unfinished install needs the stage and the chunk store; the transaction goes first.
		File.Delete(TransactionPath);
		// Removing .patch also drops the chunk store, so a later install gathers chunks again from
		// installed files or the source.
		Directory.Delete(Patch, true);
		return new(downloaded, reused, moved);
	}
}
