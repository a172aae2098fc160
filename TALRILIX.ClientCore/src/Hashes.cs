using System.Security.Cryptography;
using System.Text;

namespace TALRILIX.ClientCore;

/// <summary>
/// Lower-case hex SHA-256 of files and mod folders, with a cache in root/hashes.json keyed by full
/// path and valid while the file's length and last-write time are unchanged.
/// </summary>
public sealed class Hashes(string root)
{
    public sealed class Entry
    {
        public long Length { get; set; }
        public long Written { get; set; }
        public string Hash { get; set; } = "";
    }

    private string FilePath => Path.Combine(root, "hashes.json");
    private Dictionary<string, Entry>? cache;
    private bool changed;

    private async Task<Dictionary<string, Entry>> Cache()
    {
        if (cache != null) return cache;
        try
        {
            // A missing, oversized or unreadable cache starts empty; it only ever saves work.
            if (File.Exists(FilePath) && new FileInfo(FilePath).Length <= 64L << 20)
            {
                Paths.Plain(FilePath);
                cache = Json.Read<Dictionary<string, Entry>>(await File.ReadAllTextAsync(FilePath));
            }
        }
        catch (Exception error) when (error is System.Text.Json.JsonException or ClientFailure or IOException or UnauthorizedAccessException) { }
        return cache ??= new(StringComparer.OrdinalIgnoreCase);
    }

    public async Task<string> FileHash(string path, bool requireSource = false)
    {
        Paths.Plain(path);
        return await Hash(new FileInfo(path), requireSource);
    }

    private async Task<string> Hash(FileInfo info, bool requireSource)
    {
        var entries = await Cache();
        if (!requireSource && entries.TryGetValue(info.FullName, out var known) && known.Length == info.Length && known.Written == info.LastWriteTimeUtc.Ticks && Paths.Hash(known.Hash))
            return known.Hash;
        string hash;
        await using (var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        entries[info.FullName] = new Entry { Length = info.Length, Written = info.LastWriteTimeUtc.Ticks, Hash = hash };
        changed = true;
        return hash;
    }

    public async Task<string> DirectoryHash(string directory, bool requireSource = false)
    {
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Paths.Files has already refused reparse points on every file it returns.
        foreach (var file in Paths.Files(directory))
        {
            var relative = Path.GetRelativePath(directory, file).Replace('\\', '/');
            var info = new FileInfo(file);
            digest.AppendData(Encoding.UTF8.GetBytes(relative + "\n" + info.Length + "\n" + await Hash(info, requireSource) + "\n"));
        }
        return Convert.ToHexStringLower(digest.GetHashAndReset());
    }

    public async Task Flush()
    {
        if (!changed) return;
        await Json.Save(FilePath, await Cache());
        changed = false;
    }

    public void Clear()
    {
        cache = new(StringComparer.OrdinalIgnoreCase);
        changed = true;
    }
}
