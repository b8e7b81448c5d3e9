/*
 * Defines a signed release format for patching, in which each file lists content-hashed chunks and
 * a manifest groups files under a channel, content version and sequence. Format derives storage
 * keys, checks names, hashes and relative paths, and checks that a manifest is internally
 * consistent. Sign validates a manifest, serializes it and wraps those bytes with an ECDSA
 * signature. Verify checks that signature over the exact embedded bytes before it deserializes and
 * validates them. AtomicWrite puts files in place through a temporary sibling.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Brivirio.Patching;
public sealed record ReleaseFile(string Path, long Size, string Hash, List<Chunk> Chunks);
public sealed record Manifest(int Schema, string ContentVersion, int ProtocolVersion, string Channel, long Sequence, string Executable, List<ReleaseFile> Files);
public sealed record SignedManifest(string Payload, string Signature);
public sealed record ChannelPointer(string ManifestHash);
public static partial class Format {
 /// <summary>
 /// Web defaults give camelCase names and case-insensitive reads. Signatures cover the bytes
 /// serialized with these options, so changing them changes what Sign produces.
 /// </summary>
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){WriteIndented=true};
 /// <summary>
 /// Yields 64 lowercase hex characters, the only form HashPattern accepts.
 /// </summary>
 public static string Hash(ReadOnlySpan<byte>bytes)=>Convert.ToHexStringLower(SHA256.HashData(bytes));
 public static byte[] Serialize<T>(T value)=>JsonSerializer.SerializeToUtf8Bytes(value,Json);
 public static T Read<T>(ReadOnlySpan<byte>bytes)=>JsonSerializer.Deserialize<T>(bytes,Json)??throw new InvalidDataException("Empty JSON.");
 /// <summary>
 /// ChunkKey fans out by the first two hex characters, so "ab12…" becomes "chunks/ab/ab12…". It
 /// does no validation itself and throws on strings shorter than two characters. PointerKey
 /// validates the channel, so the name cannot contain '/'.
 /// </summary>
 public static string ChunkKey(string hash)=>"chunks/"+hash[..2]+"/"+hash;public static string ManifestKey(string hash)=>"manifests/"+hash+".json";public static string PointerKey(string channel){ValidateName(channel);return "channels/"+channel+"/latest.json";}
 /// <summary>
 /// The first character must be alphanumeric, and the name can be at most 128 characters long.
 /// </summary>
 [GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9._-]{0,127}$")] private static partial Regex NamePattern();
 [GeneratedRegex("^[a-f0-9]{64}$")] private static partial Regex HashPattern();
 public static void ValidateName(string name){if(!NamePattern().IsMatch(name))throw new InvalidDataException("Invalid version/channel name.");}
 public static void ValidateHash(string hash){if(!HashPattern().IsMatch(hash))throw new InvalidDataException("Invalid SHA256.");}
 /// <summary>
 /// Checks run on each segment split by '/', so "a//b" and "a/./b" fail. The whole path is capped
 /// at 220 characters.
 /// </summary>
 public static void ValidatePath(string path){
  // Rejects absolute, backslash, drive and empty segments, names ending in dot or space, control
  // and reserved characters, and reserved device names even with an extension, so "aux.txt" fails.
  // Segments starting with ".brivirio", ending in ".brivirio-building", or equal to ".patch" are
  // refused as well.
  if(string.IsNullOrWhiteSpace(path)||path.Length>220||path.Contains('\\')||path.Contains(':')||path.StartsWith('/')||path.Split('/').Any(p=>p.Length==0||p=="."||p==".."||p.EndsWith('.')||p.EndsWith(' ')||p.Any(c=>c<32||"<>\"|?*".Contains(c))||Regex.IsMatch(p.Split('.')[0],"^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$",RegexOptions.IgnoreCase))||path.Split('/').Any(p=>p.StartsWith(".brivirio",StringComparison.OrdinalIgnoreCase)||p.EndsWith(".brivirio-building",StringComparison.OrdinalIgnoreCase)||p.Equals(".patch",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Unsafe release path: "+path);
 }
 /// <summary>
 /// The base gets a trailing separator so that root "C:\app" does not accept "C:\app2\x". The
 /// comparison ignores case.
 /// </summary>
 public static string Under(string root,string path){ValidatePath(path);var full=Path.GetFullPath(Path.Combine(root,path));var baseDir=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;if(!full.StartsWith(baseDir,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path escaped installation.");return full;}
 /// <summary>
 /// Walks from the path up to its root. Ancestors that do not exist are skipped, and any existing
 /// one that is a reparse point throws.
 /// </summary>
 public static void NoLinks(string path){var d=new DirectoryInfo(Path.GetFullPath(path));while(d!=null){if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked installation paths are not supported.");d=d.Parent;}}
 public static void Validate(Manifest manifest){
  // Only schema 1 is accepted, and a manifest must contain 1 to 100000 files.
  if(manifest.Schema!=1||manifest.ProtocolVersion<1||manifest.ProtocolVersion>255||manifest.Sequence<1||manifest.Files.Count<1||manifest.Files.Count>100000)throw new InvalidDataException("Unsupported manifest.");
  ValidateName(manifest.Channel);ValidateName(manifest.ContentVersion);ValidatePath(manifest.Executable);
  // Paths collide regardless of case, so "A.exe" and "a.exe" are rejected. The hashes map requires
  // each chunk hash to have the same size everywhere it appears.
  var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);var hashes=new Dictionary<string,int>(StringComparer.Ordinal);
  foreach(var f in manifest.Files){ValidatePath(f.Path);ValidateHash(f.Hash);if(!paths.Add(f.Path)||f.Size<0||f.Chunks.Count>1000000)throw new InvalidDataException("Invalid file entry.");long sum=0;
   // A checked sum throws OverflowException rather than wrapping.
   foreach(var c in f.Chunks){ValidateHash(c.Hash);if(c.Size<1||c.Size>Chunker.Maximum||(hashes.TryGetValue(c.Hash,out var known)&&known!=c.Size))throw new InvalidDataException("Invalid chunk size.");hashes[c.Hash]=c.Size;sum=checked(sum+c.Size);}
   // A file with size 0 and no chunks passes.
   if(sum!=f.Size)throw new InvalidDataException("File length mismatch.");}
  // Walks each path's parent prefixes, so a manifest holding "bin" and "bin/app.exe" fails because
  // "bin" would be both a file and a directory.
  foreach(var p in paths){var parent=p;while(parent.Contains('/')){parent=parent[..parent.LastIndexOf('/')];if(paths.Contains(parent))throw new InvalidDataException("File/directory collision.");}}
  // The executable must be one of the listed files, matched without regard to case.
  if(!paths.Contains(manifest.Executable))throw new InvalidDataException("Missing executable.");
 }
 /// <summary>
 /// The payload is carried as base64 so that the verifier checks exactly the signed bytes, never a
 /// re-serialization.
 /// </summary>
 public static byte[] Sign(Manifest manifest,ECDsa key){Validate(manifest);var payload=Serialize(manifest);return Serialize(new SignedManifest(Convert.ToBase64String(payload),Convert.ToBase64String(key.SignData(payload,HashAlgorithmName.SHA256))));}
 public static Manifest Verify(byte[] envelope,string publicKey){
  // The 32 MiB cap applies before any parsing. Only the listed exception types are wrapped.
  // InvalidDataException and OverflowException from Validate propagate unchanged.
  try{if(envelope.Length>32*1024*1024)throw new InvalidDataException("Manifest too large.");
   // The signature is checked before the payload is deserialized. A key size other than 256 bits
   // is rejected.
   var signed=Read<SignedManifest>(envelope);var payload=Convert.FromBase64String(signed.Payload);using var key=ECDsa.Create();key.ImportFromPem(publicKey.AsSpan());if(key.KeySize!=256||!key.VerifyData(payload,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256))throw new InvalidDataException("Release signature rejected.");var m=Read<Manifest>(payload);Validate(m);return m;
  }catch(Exception ex) when(ex is CryptographicException or FormatException or JsonException or NullReferenceException or ArgumentException){throw new InvalidDataException("Malformed or untrusted release manifest.",ex);}}
 /// <summary>
 /// The payload of a signed envelope, returned only once its P-256 signature over those exact bytes checks out.
 /// </summary>
 public static byte[] SignedPayload(byte[] envelope,string publicKey){var signed=Read<SignedManifest>(envelope);var payload=Convert.FromBase64String(signed.Payload);using var key=ECDsa.Create();key.ImportFromPem(publicKey.AsSpan());if(key.KeySize!=256||!key.VerifyData(payload,Convert.FromBase64String(signed.Signature),HashAlgorithmName.SHA256))throw new InvalidDataException("Signature rejected.");return payload;}
 /// <summary>
 /// Flush(true) pushes the data to disk before the move replaces any existing file. The temporary
 /// name is fixed per target, so two concurrent writers to one path contend for the same ".tmp"
 /// file.
 /// </summary>
 public static void AtomicWrite(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+".tmp";using(var f=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){f.Write(bytes);f.Flush(true);}File.Move(tmp,path,true);}
}
public sealed record ReleaseNotesSection(string Heading, string[] Paragraphs, string[] Bullets);
