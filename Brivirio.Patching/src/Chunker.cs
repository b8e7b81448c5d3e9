/*
 * Splits a file into content-defined chunks with a Gear rolling hash while computing its SHA-256
 * in one pass. Bytes collect in a buffer until a boundary holds; Emit then hashes and records the
 * chunk, passes it to the optional callback with its file offset, and resets.
 */
using System.Security.Cryptography;

namespace Brivirio.Patching;

/// <summary>Deterministic Gear chunker and SHA256 file hash.</summary>
public static class Chunker {
	public const int Minimum = 256 * 1024;
	public const int Maximum = 4 * 1024 * 1024;
	static readonly ulong[] Gear = MakeGear();
	/// <summary>
	/// A fixed seed and shift-xor-multiply steps make the table, and so every boundary, the same on
	/// each run.
	/// </summary>
	static ulong[] MakeGear() {
		ulong x = 0x9e3779b97f4a7c15;
		var gear = new ulong[256];
		for (var i = 0; i < gear.Length; i++) {
			x ^= x >> 12; x ^= x << 25; x ^= x >> 27;
			gear[i] = x * 0x2545f4914f6cdd1d;
		}
		return gear;
	}

	/// <summary>Stream a file once, computing its hash and, if <paramref name="accept"/> is supplied, exactly the chunks defining it.</summary>
	public static async Task<ReleaseFile> ScanAsync(string path, string relative, Func<Chunk, long, ReadOnlyMemory<byte>, Task>? accept = null, CancellationToken ct = default) {
		using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.Asynchronous | FileOptions.SequentialScan);
		using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var buffer = new byte[Maximum];
		var read = new byte[Minimum];
		int count = 0;
		ulong gear = 0;
		var chunks = new List<Chunk>();
		long offset = 0;
		async Task Emit() {
			var chunk = new Chunk(Format.Hash(buffer.AsSpan(0, count)), count);
			chunks.Add(chunk);
			// This memory views the reused buffer, which the next chunk overwrites, so accept must
			// copy it before returning.
			if (accept is not null) await accept(chunk, offset, buffer.AsMemory(0, count));
			offset += count; count = 0; gear = 0;
		}
		for (int n; (n = await input.ReadAsync(read, ct)) != 0;) {
			sha.AppendData(read, 0, n);
			for (int i = 0; i < n; i++) {
				byte b = read[i];
				buffer[count++] = b;
				gear = (gear << 1) + Gear[b];
				// The left shift leaves the tested low 20 bits depending only on the last 20
				// bytes, so boundaries follow local content; a 10 MiB file without a hit gives 4,
				// 4 and 2 MiB.
				if (count >= Minimum && ((gear & 0xfffff) == 0 || count == Maximum)) await Emit();
			}
			ct.ThrowIfCancellationRequested();
		}
		if (count > 0) await Emit();
		return new(relative, offset, Convert.ToHexStringLower(sha.GetHashAndReset()), chunks);
	}
}
