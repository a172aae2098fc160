/*
 * Fetches, validates and stores the launcher's profile and mod-pack data, turning every rejected
 * input into a ClientFailure carrying a short code. Network.GetJson reads a size-capped body,
 * Json.Read deserializes it, and Profile.Validate or Manifest.Validate then check each field
 * against the Paths predicates. Network.Download streams an archive into a temporary file,
 * checking its length and SHA-256 as it goes, and only then moves it onto the target. Json.Save
 * writes state the same way, through a temporary file and a move. Paths rejects reparse points on
 * every ancestor, keeps relative paths inside a root and walks directories in a stable order.
 */
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TALRILIX.ClientCore;

/// <summary>
/// The message and Code hold the same short string, such as "manifestInvalid", so callers can
/// branch on Code.
/// </summary>
public sealed class ClientFailure(string code) : Exception(code) {
    public string Code { get; } = code;
}

public static class Json {
    /// <summary>
    /// Names are written in camelCase and matched case-insensitively on read, so "packId" and
    /// "PackId" bind to the same property.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };
    /// <summary>
    /// A JSON literal null deserializes to null and is turned into invalidData instead of being
    /// returned.
    /// </summary>
    public static T Read<T>(string value) => JsonSerializer.Deserialize<T>(value, Options) ?? throw new ClientFailure("invalidData");
    public static string Write<T>(T value) => JsonSerializer.Serialize(value, Options);
    /// <summary>
    /// Plain runs before CreateDirectory, so a reparse point anywhere on the existing ancestor
    /// chain aborts the save before any directory is created.
    /// </summary>
    public static async Task Save<T>(string path, T value) {
        Paths.Plain(Path.GetDirectoryName(path)!);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The GUID suffix gives each save its own temporary file, and CreateNew fails rather than
        // overwrite an existing one.
        var temp = path + "." + Guid.NewGuid() + ".tmp";
        try {
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                await JsonSerializer.SerializeAsync(stream, value, Options);
                // Flush(true) pushes the data through to disk before the move, so the renamed file
                // already holds the full content.
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

public sealed class Profile {
    public int Schema { get; set; } = 1;
    public string ProfileId { get; set; } = "";
    public string RuntimeVersion { get; set; } = "2.0.0";
    public string DisplayName { get; set; } = "7 Days to Die";
    public string ShortName { get; set; } = "7TALRILIX";
    public string Tagline { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public ServerAddress Server { get; set; } = new();
    public PackAddress Modpack { get; set; } = new();
    public UpdateAddress Updates { get; set; } = new();
    public Theme Theme { get; set; } = new();
    public string[] Locales { get; set; } = ["en", "ru"];
    public int Revision { get; set; }
    /// <summary>
    /// Throws profileInvalid at the first bad field. ProfileId needs a lowercase letter or digit
    /// followed by up to 63 of those or hyphens, so "pack-2" passes while "-x" and "Pack" fail. The
    /// update URLs are checked only when non-empty.
    /// </summary>
    public void Validate() {
        if (Schema != 1 || !Regex.IsMatch(ProfileId, "^[a-z0-9][a-z0-9-]{0,63}$") || DisplayName.Length is < 1 or > 80 || Revision < 0 || !Paths.Host(Server.Host) || Server.Port is < 1 or > 65535 || !Paths.Folder(Modpack.PackId)) throw new ClientFailure("profileInvalid");
        Network.Address(Modpack.BaseUrl);
        foreach (var value in new[] { Updates.ProfileUrl, Updates.RuntimeManifestUrl }) if (!string.IsNullOrEmpty(value)) Network.Address(value);
        // A bad accent such as "red" is replaced with the default colour rather than failing
        // validation, so Validate can change the profile.
        if (!Regex.IsMatch(Theme.Accent, "^#[a-fA-F0-9]{6}$")) Theme.Accent = "#c93832";
    }
}
public sealed class ServerAddress { public string Host { get; set; } = ""; public int Port { get; set; } = 26900; }
public sealed class PackAddress { public string PackId { get; set; } = ""; public string BaseUrl { get; set; } = ""; }
public sealed class UpdateAddress { public string ProfileUrl { get; set; } = ""; public string RuntimeManifestUrl { get; set; } = ""; }
public sealed class Theme { public string Accent { get; set; } = "#c93832"; public string BackgroundUrl { get; set; } = ""; public string IconUrl { get; set; } = ""; }
public sealed class Asset { public string Mime { get; set; } = ""; public string Data { get; set; } = ""; }
public sealed class Locale { public string NativeName { get; set; } = ""; public Dictionary<string, string> Messages { get; set; } = []; }
public sealed class Bundle {
    public int Schema { get; set; }
    public string Purpose { get; set; } = "launcher";
    public Profile Profile { get; set; } = new();
    public Dictionary<string, Asset> Assets { get; set; } = [];
    public Dictionary<string, Locale> Locales { get; set; } = [];
}

public sealed class Mod {
    public string Folder { get; set; } = "";
    public string Name { get; set; } = "";
    public int Files { get; set; }
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
    public string Archive { get; set; } = "";
    public string ArchiveSha256 { get; set; } = "";
    public long ArchiveBytes { get; set; }
}
public sealed class WorldArchive {
    public string Folder { get; set; } = "";
    public int Files { get; set; }
    public long Bytes { get; set; }
    public string Sha256 { get; set; } = "";
    public string Archive { get; set; } = "";
    public string ArchiveSha256 { get; set; } = "";
    public long ArchiveBytes { get; set; }
}
public sealed class Manifest {
    public int Schema { get; set; }
    public string BuiltinModPolicy { get; set; } = "";
    public string PackId { get; set; } = "";
    public string PackVersion { get; set; } = "";
    public string GameHost { get; set; } = "";
    public int GamePort { get; set; }
    public bool GamePasswordRequired { get; set; }
    public List<Mod> Mods { get; set; } = [];
    public string[] RemoveFolders { get; set; } = [];
    public long TotalArchiveBytes { get; set; }
    public WorldArchive? World { get; set; }
    /// <summary>
    /// Validate changes the manifest as well as checking it: it lowercases the hashes and drops
    /// Harmony-named entries.
    /// </summary>
    public void Validate(string packId) {
        // The whole test sits in the if, with an empty body, and the else throws. Schema 2 passes
        // with any policy, while schema 3 needs "game-owned", so schema 3 with an empty policy
        // fails.
        if (Schema is 2 or 3 && (Schema != 3 || BuiltinModPolicy == "game-owned") && PackId == packId && Mods.Count <= 5000 && RemoveFolders.Length <= 5000 && !RemoveFolders.Any(f => !Paths.Folder(f)) && Paths.Host(GameHost) && GamePort is >= 1 and <= 65535) { } else throw new ClientFailure("manifestInvalid");
        // Folder names are compared case-insensitively, so "Mods" and "mods" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var total = 0L;
        foreach (var mod in Mods) {
            // The regex allows dots after the first character, so "mods/a..zip" matches it and is
            // rejected by the ".." test. Bytes may reach 17179869184 (16 × 1024³), and
            // ArchiveBytes is capped at uint.MaxValue, the same cap Download applies.
            if (!Paths.Folder(mod.Folder) || !seen.Add(mod.Folder) || !Regex.IsMatch(mod.Archive, "^mods/[a-zA-Z0-9][a-zA-Z0-9._-]*\\.zip$") || mod.Archive.Contains("..") || !Paths.Hash(mod.Sha256) || !Paths.Hash(mod.ArchiveSha256) || mod.Files is < 0 or > 20000 || mod.Bytes is < 0 or > 17179869184L || mod.ArchiveBytes is < 1 or > uint.MaxValue) throw new ClientFailure("manifestInvalid");
            // With at most 5000 archives of at most uint.MaxValue bytes each, the sum stays below
            // about 2.2e13.
            total = checked(total + mod.ArchiveBytes);
            mod.Sha256 = mod.Sha256.ToLowerInvariant();
            mod.ArchiveSha256 = mod.ArchiveSha256.ToLowerInvariant();
        }
        // The declared total must equal the sum exactly: archives of 100 and 250 bytes need
        // TotalArchiveBytes of 350.
        if (TotalArchiveBytes != total) throw new ClientFailure("manifestInvalid");
        // Unlike a mod, the optional world needs at least one file and one byte, and its archive
        // name is "worlds/" followed by 64 hex digits.
        if (World is not null && (!Paths.Folder(World.Folder) || !Paths.Hash(World.Sha256) || World.Files is < 1 or > 20000 || World.Bytes is < 1 or > 17179869184L || !Regex.IsMatch(World.Archive, "^worlds/[0-9a-f]{64}\\.zip$", RegexOptions.IgnoreCase) || !Paths.Hash(World.ArchiveSha256) || World.ArchiveBytes is < 1 or > uint.MaxValue)) throw new ClientFailure("manifestInvalid");
        if (World is not null) { World.Sha256 = World.Sha256.ToLowerInvariant(); World.ArchiveSha256 = World.ArchiveSha256.ToLowerInvariant(); }
        // Removal happens after the total check, so Harmony-matched mods must still pass every
        // check above and still count toward TotalArchiveBytes. A mod is dropped when either its
        // Folder or its Name matches.
        Mods.RemoveAll(m => Paths.Harmony(m.Folder) || Paths.Harmony(m.Name));
        RemoveFolders = RemoveFolders.Where(f => !Paths.Harmony(f)).ToArray();
    }
}

/// <summary>
/// Each new instance gets a fresh InstallationId, and stored JSON overwrites it. Language defaults
/// to "ru" only when the UI culture is Russian, and to "en" otherwise.
/// </summary>
public sealed class Preferences {
    public string GamePath { get; set; } = "";
    public bool AutoLaunch { get; set; }
    public bool AutoConnect { get; set; } = true;
    public string InstallationId { get; set; } = Guid.NewGuid().ToString("D");
    public string Language { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";
    public bool ShareDiagnostics { get; set; }
    public bool DiagnosticsConsentAsked { get; set; }
    public int DiagnosticsConsentVersion { get; set; }
    public string PasswordCipher { get; set; } = "";
    public ResumeIntent? Resume { get; set; }
}
public sealed class ResumeIntent {
    public string Nonce { get; set; } = "";
    public string ProfileId { get; set; } = "";
    public string Version { get; set; } = "";
    public string GamePath { get; set; } = "";
    public long CreatedAt { get; set; }
}

public sealed record Progress(string Stage, string Detail, double Percent);
public sealed class Status {
    public bool Online { get; set; }
    public string State { get; set; } = "unknown";
}

/// <summary>
/// Wraps a single HttpClient with automatic redirects turned off, so Get can re-check every hop
/// with Address. Dispose releases the client.
/// </summary>
public sealed class Network : IDisposable {
    readonly HttpClient client;
    /// <summary>
    /// The 30-minute client timeout is an outer limit; GetBytes and PostJson pass shorter per-call
    /// tokens.
    /// </summary>
    public Network() { client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) }; }
    public static Uri Address(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.UserInfo == "" && uri.Fragment == "" && (uri.Scheme == "https" || (uri.Scheme == "http" && uri.IsLoopback)) ? uri : throw new ClientFailure("networkUnsafe");
    /// <summary>
    /// Follows redirects by hand, resolving each Location against the current URI so relative
    /// targets work. The successful response is returned undisposed, and the caller owns it.
    /// </summary>
    async Task<HttpResponseMessage> Get(string address, CancellationToken token) {
        var uri = Address(address);
        for (var i = 0; i <= 5; i++) {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.UserAgent.ParseAdd("7TALRILIX-WinUI-Launcher/2.0");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            // ResponseHeadersRead returns once the headers arrive, so callers stream the body
            // instead of having it buffered first.
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            var code = (int)response.StatusCode;
            if (code is 301 or 302 or 303 or 307 or 308) {
                var location = response.Headers.Location; response.Dispose();
                // A redirect on the sixth request (i == 5) throws, so at most five redirects are
                // followed.
                if (location == null || i == 5) throw new ClientFailure("networkUnsafe");
                uri = Address(new Uri(uri, location).AbsoluteUri);
                if (uri.Scheme != "https" && !uri.IsLoopback) throw new ClientFailure("networkUnsafe");
                continue;
            }
            if (!response.IsSuccessStatusCode) { response.Dispose(); throw new ClientFailure("networkUnavailable"); }
            return response;
        }
        throw new ClientFailure("networkUnavailable");
    }
    /// <summary>
    /// Bodies are capped at 1 MiB by default and decoded as UTF-8 before deserializing.
    /// </summary>
    public async Task<T> GetJson<T>(string url, long limit = 1_048_576, int seconds = 15) => Json.Read<T>(Encoding.UTF8.GetString(await GetBytes(url, limit, seconds)));
    /// <summary>
    /// The POST does not follow redirects: a 3xx is not a success status, so it throws
    /// networkUnavailable. The response body is ignored.
    /// </summary>
    public async Task PostJson(string address, object value, int seconds = 8) {
        var uri = Address(address);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Headers.UserAgent.ParseAdd("7TALRILIX-WinUI-Launcher/2.2");
        request.Content = new StringContent(JsonSerializer.Serialize(value, Json.Options), Encoding.UTF8, "application/json");
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (!response.IsSuccessStatusCode) throw new ClientFailure("networkUnavailable");
    }
    /// <summary>
    /// One timeout covers the redirects, the headers and the whole body read. The limit is checked
    /// before each append, so a body of exactly limit bytes passes and one more byte throws
    /// invalidData. The default limit is 32 MiB.
    /// </summary>
    public async Task<byte[]> GetBytes(string url, long limit = 33_554_432, int seconds = 15) {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        using var response = await Get(url, timeout.Token);
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var memory = new MemoryStream();
        var block = new byte[65_536]; int read;
        while ((read = await stream.ReadAsync(block, timeout.Token)) > 0) {
            if (memory.Length + read > limit) throw new ClientFailure("invalidData");
            memory.Write(block, 0, read);
        }
        return memory.ToArray();
    }
    /// <summary>
    /// The target must be possible under the size and hash rules before anything is fetched.
    /// </summary>
    public async Task Download(string url, string target, long size, string hash, Action<double>? progress = null) {
        if (size is < 1 or > uint.MaxValue || !Paths.Hash(hash)) throw new ClientFailure("invalidData");
        Paths.Plain(target); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var drive = new DriveInfo(Path.GetPathRoot(target)!);
        // Needs 128 MiB of free space beyond the archive, so a 1 GiB archive needs about 1.125 GiB
        // free.
        if (drive.AvailableFreeSpace < size + 134_217_728L) throw new ClientFailure("diskFull");
        var temp = target + "." + Guid.NewGuid() + ".part";
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        try {
            using var response = await Get(url, timeout.Token);
            // A declared Content-Length must equal size; without that header, only the counted
            // total is checked.
            if (response.Content.Headers.ContentLength is { } remote && remote != size) throw new ClientFailure("archiveIntegrity");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var block = new byte[131_072]; var total = 0L; int read;
                while ((read = await input.ReadAsync(block, timeout.Token)) > 0) {
                    total += read;
                    // The test runs before the write, so the block that pushes the total past size
                    // is never written to the part file.
                    if (total > size) throw new ClientFailure("archiveIntegrity");
                    digest.AppendData(block, 0, read);
                    await output.WriteAsync(block.AsMemory(0, read), timeout.Token);
                    // Reports a fraction after every block: 65536 of 262144 bytes reports 0.25.
                    progress?.Invoke((double)total / size);
                }
                // Both hashes are compared in lowercase, so an uppercase expected hash still
                // matches. The file is flushed and moved only after this check.
                if (total != size || Convert.ToHexStringLower(digest.GetHashAndReset()) != hash.ToLowerInvariant()) throw new ClientFailure("archiveIntegrity");
                output.Flush(true);
            }
            File.Move(temp, target, true);
        } finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public void Dispose() => client.Dispose();
}

public static class Paths {
    /// <summary>
    /// Checks one path segment: at most 160 characters, no reserved or control characters, no
    /// trailing dot or space, and no device name with or without an extension. "COM1" and "nul.txt"
    /// fail, "console" passes.
    /// </summary>
    public static bool Folder(string value) => !string.IsNullOrEmpty(value) && value.Length <= 160 && value is not ("." or "..") && !Regex.IsMatch(value, "[<>:\"/\\\\|?*\\x00-\\x1f]") && !Regex.IsMatch(value, "[. ]$") && !Regex.IsMatch(value, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\\.|$)", RegexOptions.IgnoreCase);
    public static bool Hash(string value) => Regex.IsMatch(value, "^[0-9a-f]{64}$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Checks only the length and the character set, so a bracketed IPv6 literal such as "[::1]"
    /// passes.
    /// </summary>
    public static bool Host(string value) { var count = value.Length; return count > 0 && count <= 253 && Regex.IsMatch(value, "^[a-zA-Z0-9_.:\\[\\]-]+$"); }
    /// <summary>
    /// Matches "Harmony", "0_Harmony", "TFP_Harmony" and "00-TFP_Harmony", ignoring case.
    /// "1_Harmony" fails because the prefix must be zeros only.
    /// </summary>
    public static bool Harmony(string name) => Regex.IsMatch(name, "^(?:(?:0+[-_])?TFP_Harmony|0+[-_]Harmony|Harmony)$", RegexOptions.IgnoreCase);
    /// <summary>
    /// Walks from the full path up to the root and throws if any existing component is a reparse
    /// point. Components that do not exist are skipped, so this works before directories are
    /// created.
    /// </summary>
    public static void Plain(string value) {
        for (string? current = Path.GetFullPath(value); current != null; current = Path.GetDirectoryName(current)) {
            try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new ClientFailure("unsafePath"); }
            catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { }
        }
    }
    public static string Inside(string root, string relative) {
        // Only '/' may separate segments, and each segment must pass Folder, so "..", "a//b" and a
        // trailing slash are all rejected.
        if (Path.IsPathRooted(relative) || relative.Contains('\\') || relative.Split('/').Any(p => !Folder(p))) throw new ClientFailure("unsafePath");
        var full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // The separator appended to the root stops a root of "C:\game" from accepting
        // "C:\gamex\file".
        if (!full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ClientFailure("unsafePath");
        Plain(full); return full;
    }
    /// <summary>
    /// Returns true when the directory name matches Harmony, or when a top-level ModInfo.xml (found
    /// case-insensitively) has a Name element whose value attribute matches. A ModInfo.xml over 1
    /// MiB throws, DTDs are prohibited, and malformed XML returns false.
    /// </summary>
    public static bool Builtin(string directory) {
        if (Harmony(Path.GetFileName(directory))) return true;
        if (!Directory.Exists(directory)) return false; Plain(directory);
        var file = Directory.EnumerateFiles(directory).FirstOrDefault(p => Path.GetFileName(p).Equals("ModInfo.xml", StringComparison.OrdinalIgnoreCase));
        if (file == null) return false; Plain(file); if (new FileInfo(file).Length > 1_048_576L) throw new ClientFailure("unsafePath");
        try { using var reader = System.Xml.XmlReader.Create(file, new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null }); return System.Xml.Linq.XDocument.Load(reader).Descendants("Name").Any(e => Harmony((string?)e.Attribute("value") ?? "")); } catch (System.Xml.XmlException) { return false; }
    }
    public static string[] Files(string directory) {
        // Recurses through the tree, running Plain on every entry, and throws archiveInvalid on
        // the 20001st file. The result is sorted ordinally by relative path with '/' separators,
        // uppercased, so "A/c.txt" comes before "b.txt" whatever the enumeration order.
        var result = new List<string>(); void Walk(string current) { Plain(current); foreach (var entry in Directory.EnumerateFileSystemEntries(current)) { Plain(entry); if (Directory.Exists(entry)) Walk(entry); else { if (result.Count >= 20000) throw new ClientFailure("archiveInvalid"); result.Add(entry); } } } Walk(directory); return result.OrderBy(p => Path.GetRelativePath(directory, p).Replace('\\', '/').ToUpperInvariant(), StringComparer.Ordinal).ToArray();
    }
}
