// Stand-in for the server toolkit's web side: serves a site folder (profile, locales, theme
// images), builds the modpack's archives and manifest from pack/, answers the runtime feed, the
// server status and error reports.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TALRILIX.ClientCore;

namespace TALRILIX.ModpackServer;

public sealed class Server(string site, int port) : IDisposable
{
    readonly HttpListener listener = new();
    readonly Dictionary<string, byte[]> built = new(StringComparer.Ordinal);
    readonly string site = Path.GetFullPath(site);
    Profile profile = new();

    public async Task Start()
    {
        profile = Json.Read<Profile>(await File.ReadAllTextAsync(Path.Combine(site, "profile.json")));
        await Build();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(Loop);
    }

    async Task Build()
    {
        // Never flushed: every hash is taken from the files on disk.
        var hashes = new Hashes(site);
        var manifest = new Manifest { Schema = 3, BuiltinModPolicy = "game-owned", PackId = profile.Modpack.PackId, PackVersion = DateTime.UtcNow.ToString("yyyyMMddHHmmss"), GameHost = profile.Server.Host, GamePort = profile.Server.Port, GamePasswordRequired = File.Exists(Path.Combine(site, "pack", "password-required")) };
        var mods = Path.Combine(site, "pack", "mods");
        foreach (var folder in Directory.Exists(mods) ? Directory.GetDirectories(mods).Order(StringComparer.Ordinal).ToArray() : [])
        {
            var name = Path.GetFileName(folder);
            var (archive, files, bytes) = Zip(folder);
            var path = "mods/" + string.Concat(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' ? c : '_')) + ".zip";
            built["/pack/" + path] = archive;
            manifest.Mods.Add(new Mod { Folder = name, Name = name, Files = files, Bytes = bytes, Sha256 = await hashes.DirectoryHash(folder, true), Archive = path, ArchiveSha256 = Convert.ToHexStringLower(SHA256.HashData(archive)), ArchiveBytes = archive.Length });
        }
        manifest.TotalArchiveBytes = manifest.Mods.Sum(m => m.ArchiveBytes);
        var worlds = Path.Combine(site, "pack", "world");
        if (Directory.Exists(worlds) && Directory.GetDirectories(worlds).FirstOrDefault() is { } world)
        {
            var (archive, files, bytes) = Zip(world);
            var hash = Convert.ToHexStringLower(SHA256.HashData(archive));
            built["/pack/worlds/" + hash + ".zip"] = archive;
            manifest.World = new WorldArchive { Folder = Path.GetFileName(world), Files = files, Bytes = bytes, Sha256 = await hashes.DirectoryHash(world, true), Archive = "worlds/" + hash + ".zip", ArchiveSha256 = hash, ArchiveBytes = archive.Length };
        }
        built["/pack/manifest.json"] = Encoding.UTF8.GetBytes(Json.Write(manifest));
    }

    static (byte[] Archive, int Files, long Bytes) Zip(string folder)
    {
        var files = Paths.Files(folder);
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            foreach (var file in files) zip.CreateEntryFromFile(file, Path.GetRelativePath(folder, file).Replace('\\', '/'));
        return (memory.ToArray(), files.Length, files.Sum(f => new FileInfo(f).Length));
    }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    async Task Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var (status, body) = context.Request.HttpMethod switch
            {
                "POST" when path == "/api/v1/client-errors" => await Report(context.Request),
                "GET" when path == "/api/v1/server-status" => (200, Encoding.UTF8.GetBytes(Json.Write(await Status()))),
                "GET" when path == "/runtime.json" => (200, await Feed()),
                "GET" when built.TryGetValue(path, out var data) => (200, data),
                "GET" => SiteFile(path),
                _ => (405, [])
            };
            response.StatusCode = status;
            response.ContentLength64 = body.Length;
            await response.OutputStream.WriteAsync(body);
        }
        catch { response.StatusCode = 500; }
        finally { response.Close(); }
    }

    async Task<(int, byte[])> Report(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        lock (built) File.AppendAllText(Path.Combine(site, "client-errors.log"), body + "\n");
        return (204, []);
    }

    async Task<Status> Status()
    {
        using var client = new TcpClient();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await client.ConnectAsync(profile.Server.Host, profile.Server.Port, timeout.Token); return new Status { Online = true, State = "online" }; }
        catch (Exception error) when (error is SocketException or OperationCanceledException) { return new Status { Online = false, State = "offline" }; }
    }

    async Task<byte[]> Feed()
    {
        var feed = new RuntimeFeed { Schema = 1 };
        var runtime = Path.Combine(site, "runtime");
        foreach (var file in Directory.Exists(runtime) ? Directory.GetFiles(runtime, "*.exe") : [])
        {
            var bundle = await Embedded.Read(file) ?? throw new InvalidDataException(file + " carries no bundle");
            if (Updates.Newer(bundle.Profile.RuntimeVersion, feed.Version) || feed.Version == "") feed.Version = bundle.Profile.RuntimeVersion;
            var data = await File.ReadAllBytesAsync(file);
            feed.Platforms[Path.GetFileNameWithoutExtension(file)] = new RuntimeAsset { Url = "runtime/" + Path.GetFileName(file), Sha256 = Convert.ToHexStringLower(SHA256.HashData(data)), Bytes = data.Length };
        }
        return Encoding.UTF8.GetBytes(Json.Write(feed));
    }

    (int, byte[]) SiteFile(string path)
    {
        try { return (200, File.ReadAllBytes(Paths.Inside(site, Uri.UnescapeDataString(path.TrimStart('/'))))); }
        catch (Exception error) when (error is ClientFailure or IOException or UnauthorizedAccessException) { return (404, []); }
    }

    public void Dispose() => listener.Close();
}
