/*
 * Stores a bundle at the end of an executable as a gzip-compressed JSON block followed by a
 * 56-byte footer, and reads it back. The footer holds a zero-padded ASCII marker in bytes 0–15,
 * the little-endian payload length at offset 16 and the payload's SHA-256 at offset 24, so Read
 * finds the payload by working back from the file end. WriteRuntime checks the source through
 * Read, copies it without its old block and appends a new one through WriteBlock.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace TALRILIX.ClientCore;

public static class Embedded
{
public static async Task WriteRuntime(string source, string target, Bundle bundle)
{
if (bundle.Purpose != "launcher") throw new ClientFailure("profileInvalid");
// A source with no block gives null and is rejected; a valid block also supplies the profile id
// that must match.
var carried = await Read(source) ?? throw new ClientFailure("profileInvalid");
if (carried.Profile.ProfileId != bundle.Profile.ProfileId) throw new ClientFailure("profileInvalid");
await using var input = File.OpenRead(source);
var oldFooter = new byte[56];
input.Position = input.Length - 56;
await input.ReadExactlyAsync(oldFooter);
// Bytes before the old payload: for a 10,000-byte file with a 1,000-byte payload, 10,000 − 56 −
// 1,000 = 8,944 bytes are copied and the old block is dropped.
var oldLength = input.Length - 56 - BinaryPrimitives.ReadInt64LittleEndian(oldFooter.AsSpan(16, 8));
input.Position = 0;
// CreateNew makes this throw if the target already exists.
await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
var buffer = new byte[65536];
for (var remaining = oldLength; remaining > 0;)
{
var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, remaining)));
if (read == 0) throw new EndOfStreamException();
await output.WriteAsync(buffer.AsMemory(0, read));
remaining -= read;
}
await WriteBlock(output, bundle);
// Passing true asks the OS to write its buffers to disk before returning.
output.Flush(true);
}

/// <summary>
/// Appends the bundle block (gzip JSON payload and footer) at the stream's position; the server
/// toolkit's packer writes setup files with it too.
/// </summary>
public static async Task WriteBlock(Stream output, Bundle bundle)
{
using var payload = new MemoryStream();
using (var gzip = new GZipStream(payload, CompressionLevel.SmallestSize, true))
{
gzip.Write(Encoding.UTF8.GetBytes(Json.Write(bundle)));
}
// Disposing the gzip stream above finishes the compressed data; leaveOpen keeps payload readable
// here.
var encoded = payload.ToArray();
var footer = new byte[56];
Encoding.ASCII.GetBytes("7D2DCLIENTPKG1").CopyTo(footer, 0);
BinaryPrimitives.WriteInt64LittleEndian(footer.AsSpan(16, 8), encoded.Length);
SHA256.HashData(encoded).CopyTo(footer, 24);
await output.WriteAsync(encoded);
await output.WriteAsync(footer);
}

public static async Task<Bundle?> Read(string executable)
{
await using var file = File.OpenRead(executable);
// A file that is too short or lacks the marker returns null, while a marked file with a bad
// length, hash, size or schema throws.
if (file.Length < 56) return null;
var footer = new byte[56];
file.Position = file.Length - 56;
await file.ReadExactlyAsync(footer);
if (Encoding.ASCII.GetString(footer, 0, 16).TrimEnd('\0') != "7D2DCLIENTPKG1") return null;
var length = BinaryPrimitives.ReadInt64LittleEndian(footer.AsSpan(16, 8));
// The length must be positive, at most 64 MiB and fit before the footer.
if (length <= 0 || length > 64 * 1024 * 1024 || length > file.Length - 56) throw new ClientFailure("profileInvalid");
var payload = new byte[length];
file.Position = file.Length - 56 - length;
await file.ReadExactlyAsync(payload);
if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(payload), footer.AsSpan(24))) throw new ClientFailure("profileInvalid");
using var compressed = new GZipStream(new MemoryStream(payload), CompressionMode.Decompress);
using var decoded = new MemoryStream();
var block = new byte[65536];
int read;
while ((read = await compressed.ReadAsync(block)) > 0)
{
// Stops decompression once the output would pass 128 MiB.
if (decoded.Length + read > 128 * 1024 * 1024) throw new ClientFailure("profileInvalid");
decoded.Write(block, 0, read);
}
var bundle = Json.Read<Bundle>(Encoding.UTF8.GetString(decoded.ToArray()));
if (bundle.Schema != 1) throw new ClientFailure("profileInvalid");
bundle.Profile.Validate();
// Only the checks matter here; the decoded bytes are discarded.
foreach (var asset in bundle.Assets.Values) AssetBytes(asset);
return bundle;
}

public static byte[] AssetBytes(Asset asset)
{
if (asset.Data.Length > 44 * 1024 * 1024 || asset.Mime is not ("image/png" or "image/webp" or "image/jpeg" or "image/x-icon")) throw new ClientFailure("profileInvalid");
byte[] value;
try { value = Convert.FromBase64String(asset.Data); } catch { throw new ClientFailure("profileInvalid"); }
// At least 12 bytes lets the signature checks read up to byte 11, which the WebP check needs.
if (value.Length is < 12 or > 32 * 1024 * 1024) throw new ClientFailure("profileInvalid");
var valid = asset.Mime switch
{
"image/png" => value.AsSpan(0, 8).SequenceEqual(Convert.FromHexString("89504e470d0a1a0a")),
"image/webp" => Encoding.ASCII.GetString(value, 0, 4) == "RIFF" && Encoding.ASCII.GetString(value, 8, 4) == "WEBP",
"image/jpeg" => value[0] == 0xff && value[1] == 0xd8,
_ => value[0] == 0 && value[1] == 0 && value[2] == 1 && value[3] == 0
};
if (!valid) throw new ClientFailure("profileInvalid");
return value;
}
}
