/*
 * Coordinates a game client launcher. It loads settings and any newer cached profile bundle,
 * checks a remote modpack manifest, installs a world archive and mod folders, moves unlisted mod
 * folders aside, and can start the game through a helper process. Check, StartupUpdate and
 * Maintain share one semaphore that is tried without waiting, so a second concurrent call gets
 * "busy" or false instead of queueing. Check and Maintain also hold an exclusive lock file that
 * other processes can see. Progress goes through Emit, which never reports a lower value than
 * before until an operation resets percent.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TALRILIX.ClientCore;

public sealed class Engine : IDisposable
{
    /// <summary>
    /// Shared HTTP helper for every request this engine makes; Dispose releases it.
    /// </summary>
    private readonly Network network = new();
    /// <summary>
    /// Single-slot gate for the long operations; callers use WaitAsync(0), so it rejects rather
    /// than waits.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1);
    /// <summary>
    /// Hash helper rooted in the settings directory; results are flushed after successful installs
    /// and cleared when a full check is requested.
    /// </summary>
    private readonly Hashes hashes;
    private readonly string executable;
    private readonly string helper;
    /// <summary>
    /// Runs before each step that touches live game folders; by default AssertIdle, which throws
    /// while the game is running.
    /// </summary>
    private readonly Action idle;
    /// <summary>
    /// Second mod root, used as index 1 by Roots, so its backups and placement records are kept
    /// apart from the game's own Mods folder.
    /// </summary>
    private readonly string legacy;
    private readonly string bridgeDirectory;
    /// <summary>
    /// Directory holding game-operation.lock; defaults to the launcher's local app-data folder when
    /// no data root is given.
    /// </summary>
    private readonly string lockRoot;
    /// <summary>
    /// Starts the game from a game folder and a log path and returns a process id; Launch unless
    /// the caller supplies another.
    /// </summary>
    private readonly Func<string, string, Task<int>> launch;
    /// <summary>
    /// Highest progress value emitted so far in the current operation; Emit only raises it.
    /// </summary>
    private double percent;
    public const string RuntimeVersion = "2.2.4";

    public Bundle Bundle { get; }
    public Profile Profile => Bundle.Profile;
    public SettingsStore Settings { get; }
    public event Action<Progress>? Changed;
    public event Action<bool>? PasswordRequired;
    public event Action? Restarting;

    /// <summary>
    /// Best-effort and opt-in: nothing is sent unless ShareDiagnostics is on, and any exception
    /// from building or posting the report is swallowed so reporting can never break the caller.
    /// </summary>
    public async Task ReportLauncherError(string message)
    {
        if (!Settings.Value.ShareDiagnostics) return;
        try
        {
            var endpoint = DiagnosticsEndpoint();
            if (endpoint == null) return;
            await network.PostJson(endpoint, new
            {
                profileId = Profile.ProfileId,
                installationId = Settings.Value.InstallationId,
                version = RuntimeVersion,
                gameVersion = Profile.GameVersion,
                source = "launcher",
                message,
                log = DateTimeOffset.UtcNow.ToString("O") + " " + message
            }, 8);
        }
        catch { }
    }

    /// <summary>
    /// Keeps only the scheme, host and port of the profile URL as parsed by Network.Address and
    /// appends the client-errors path. Any path or query on the profile URL is dropped. Returns
    /// null when no profile URL is configured.
    /// </summary>
    private string? DiagnosticsEndpoint()
    {
        if (string.IsNullOrWhiteSpace(Profile.Updates.ProfileUrl)) return null;
        return new Uri(Network.Address(Profile.Updates.ProfileUrl).GetLeftPart(UriPartial.Authority) + "/api/v1/client-errors").AbsoluteUri;
    }

    /// <summary>
    /// Validates the embedded profile before anything else, so an invalid bundle fails
    /// construction. Optional arguments replace the default data, legacy mod and bridge folders and
    /// the idle and launch hooks.
    /// </summary>
    public Engine(Bundle bundle, string executablePath, string helperPath, string? dataRoot = null, string? legacyMods = null, Action? assertIdle = null, Func<string, string, Task<int>>? launchGame = null, string? bridgeRoot = null)
    {
        Bundle = bundle; Profile.Validate(); executable = executablePath; helper = helperPath;
        Settings = new SettingsStore(Profile.ProfileId, dataRoot); hashes = new Hashes(Settings.Root);
        lockRoot = dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7TALRILIX-Client-Launcher");
        legacy = legacyMods ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "7DaysToDie", "Mods");
        bridgeDirectory = bridgeRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7TALRILIX-Server-Toolkit");
        idle = assertIdle ?? AssertIdle; launch = launchGame ?? Launch;
    }

    /// <summary>
    /// Clamps to 0–100, then keeps the maximum. For example, after 52 a call with 40 still reports
    /// 52, and a value of 150 reports 100.
    /// </summary>
    public void Emit(string stage, string detail, double value)
    {
        percent = Math.Max(percent, Math.Clamp(value, 0, 100));
        Changed?.Invoke(new Progress(stage, detail, percent));
    }

    /// <summary>
    /// Loads settings, may adopt a newer cached profile bundle, falls back to English for
    /// unsupported languages, and migrates a game path from an older config file.
    /// </summary>
    public async Task Initialize()
    {
        await Settings.Load();
        var cachedPath = Path.Combine(Settings.Root, "profile-bundle.json");
        // Files over 64 MiB are ignored without being read.
        if (File.Exists(cachedPath) && new FileInfo(cachedPath).Length <= 64L * 1024 * 1024)
        {
            try
            {
                Paths.Plain(cachedPath);
                var cached = Json.Read<Bundle>(await File.ReadAllTextAsync(cachedPath));
                cached.Profile.Validate();
                // The cache is adopted only for schema 1, the same profile id and a strictly
                // higher revision. Every asset is decoded first, and the swap comes after the
                // loop, so a bad asset leaves the embedded bundle untouched.
                if (cached.Schema == 1 && cached.Profile.ProfileId == Profile.ProfileId && cached.Profile.Revision > Profile.Revision)
                {
                    foreach (var file in cached.Assets.Values) Embedded.AssetBytes(file);
                    Bundle.Profile = cached.Profile; Bundle.Assets = cached.Assets; Bundle.Locales = cached.Locales;
                }
            }
            catch (Exception error) when (error is JsonException or ClientFailure or IOException or UnauthorizedAccessException) { }
        }
        if (!Profile.Locales.Contains(Settings.Value.Language)) Settings.Value.Language = "en";
        // An empty game path is filled from the older config only if its gamePath string points at
        // a folder that contains the game executable. Only malformed JSON is ignored there.
        if (Settings.Value.GamePath == "")
        {
            var oldConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7TALRILIX-Client-Launcher", "config.json");
            if (File.Exists(oldConfig) && new FileInfo(oldConfig).Length < 65536)
            {
                try
                {
                    using var document = JsonDocument.Parse(await File.ReadAllTextAsync(oldConfig));
                    if (document.RootElement.TryGetProperty("gamePath", out var value) && value.ValueKind == JsonValueKind.String && File.Exists(Path.Combine(value.GetString() ?? "", "7DaysToDie.exe")))
                        Settings.Value.GamePath = value.GetString()!;
                }
                catch (JsonException) { }
            }
        }
    }

    /// <summary>
    /// Downloads the profile published at the update URL, with a 1 MiB limit. It stores a bundle
    /// only for the same profile id with a higher revision. The result is written to
    /// profile-bundle.json for the next Initialize and does not change the running Bundle.
    /// </summary>
    public async Task CacheNextProfile()
    {
        if (Profile.Updates.ProfileUrl.Length == 0) return;
        var next = await network.GetJson<Profile>(Profile.Updates.ProfileUrl, 1L << 20, 5);
        next.Validate();
        if (next.ProfileId != Profile.ProfileId || next.Revision <= Profile.Revision) return;
        // Existing locales are copied first, so a locale that cannot be fetched keeps its current
        // text.
        var bundle = new Bundle { Schema = 1, Profile = next, Locales = new Dictionary<string, Locale>(Bundle.Locales) };
        foreach (var (kind, raw) in new[] { ("background", next.Theme.BackgroundUrl), ("icon", next.Theme.IconUrl) })
        {
            if (raw.Length == 0) continue;
            var uri = new Uri(Network.Address(Profile.Updates.ProfileUrl), raw);
            // Asset URLs resolve against the profile URL. An absolute URL on a different scheme,
            // host or port is rejected.
            if (uri.GetLeftPart(UriPartial.Authority) != Network.Address(Profile.Updates.ProfileUrl).GetLeftPart(UriPartial.Authority)) throw new ClientFailure("networkUnsafe");
            var data = await network.GetBytes(uri.AbsoluteUri, 32L << 20, 15);
            // Data that is at least 12 bytes long and starts with a RIFF header is labelled WebP.
            // Everything else is labelled PNG, and Embedded.AssetBytes then checks the result.
            var mime = data.Length >= 12 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" ? "image/webp" : "image/png";
            var asset = new Asset { Mime = mime, Data = Convert.ToBase64String(data) };
            Embedded.AssetBytes(asset);
            bundle.Assets[kind] = asset;
        }
        // Only codes such as "en" or "pt-BR" are fetched; other entries are skipped. An
        // unavailable network skips that locale, while other failures abort the whole caching.
        foreach (var language in next.Locales.Where(l => Regex.IsMatch(l, "^[a-z]{2}(?:-[A-Z]{2})?$")))
        {
            var uri = new Uri(Network.Address(Profile.Updates.ProfileUrl), "locales/" + language + ".json");
            try { bundle.Locales[language] = await network.GetJson<Locale>(uri.AbsoluteUri, 1L << 20, 15); }
            catch (ClientFailure error) when (error.Code == "networkUnavailable") { }
        }
        await Json.Save(Path.Combine(Settings.Root, "profile-bundle.json"), bundle);
    }

    /// <summary>
    /// Uses the profile URL if set, else the modpack base URL. Because the path starts with a
    /// slash, it replaces any path on that base, so only the authority is kept.
    /// </summary>
    public async Task<Status> ServerStatus()
    {
        var uri = new Uri(Network.Address(Profile.Updates.ProfileUrl.Length > 0 ? Profile.Updates.ProfileUrl : Profile.Modpack.BaseUrl), "/api/v1/server-status");
        return await network.GetJson<Status>(uri.AbsoluteUri, 1L << 20, 5);
    }

    /// <summary>
    /// Fetches the manifest with a 20 MiB limit and rejects it unless it validates against the
    /// configured pack id.
    /// </summary>
    private async Task<Manifest> FreshManifest()
    {
        var manifest = await network.GetJson<Manifest>(Profile.Modpack.BaseUrl.TrimEnd('/') + "/manifest.json", 20L << 20, 15);
        manifest.Validate(Profile.Modpack.PackId);
        return manifest;
    }

    /// <summary>
    /// Installs the world into GeneratedWorlds, mapping its progress onto start..end. For the
    /// 10..34 range used by Check, half a download reports 10+24×0.72×0.5=18.64, and installing
    /// reports 28. If the folder's hash already matches, it only reports ready.
    /// </summary>
    private async Task EnsureWorld(WorldArchive? world, double start, double end)
    {
        if (world == null) return;
        var worldsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "7DaysToDie", "GeneratedWorlds");
        Paths.Plain(worldsRoot);
        Directory.CreateDirectory(worldsRoot);
        var destination = Paths.Inside(worldsRoot, world.Folder);
        if (Directory.Exists(destination) && await hashes.DirectoryHash(destination) == world.Sha256)
        {
            Emit("worldReady", world.Folder, end);
            return;
        }
        // A plain file with the world's folder name blocks the install.
        if (File.Exists(destination)) throw new ClientFailure("unsafePath");

        var archive = Path.Combine(Settings.Root, "Cache", Path.GetFileName(world.Archive));
        // A cached archive is reused only when both its length and its SHA-256 match the manifest.
        // Otherwise it is downloaded again.
        var cached = File.Exists(archive) && new FileInfo(archive).Length == world.ArchiveBytes;
        if (cached) cached = await hashes.FileHash(archive, true) == world.ArchiveSha256;
        if (!cached)
        {
            await network.Download(Profile.Modpack.BaseUrl.TrimEnd('/') + "/" + world.Archive, archive, world.ArchiveBytes, world.ArchiveSha256,
                value => Emit("worldDownloading", world.Folder, start + (end - start) * 0.72 * value));
        }
        // Stage, verify, back up, then swap. The previous world remains readable until integrity succeeds.
        var stage = Path.Combine(worldsRoot, ".7d2d-world-stage-" + Guid.NewGuid().ToString("N"));
        Paths.Plain(stage);
        Directory.CreateDirectory(stage);
        var backup = "";
        try
        {
            // Wraps the world as a Mod so Placement.Extract can unpack it with the same file and
            // byte limits.
            var mod = new Mod { Folder = world.Folder, Sha256 = world.Sha256, Files = world.Files, Bytes = world.Bytes };
            Emit("worldInstalling", world.Folder, start + (end - start) * 0.75);
            await Placement.Extract(archive, stage, mod);
            if (await hashes.DirectoryHash(stage, true) != world.Sha256) throw new ClientFailure("worldIntegrity");
            // Checked immediately before the live folder is touched, because extraction may have
            // taken long enough for the game to start.
            idle();
            if (Directory.Exists(destination))
            {
                // Timestamp plus GUID keeps repeated backups of the same world from colliding.
                backup = Path.Combine(worldsRoot, ".7d2d-world-backups", world.Folder + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                await Placement.Move(destination, backup);
            }
            // If the swap fails, the backup is moved back before the error is rethrown.
            try { await Placement.Move(stage, destination); }
            catch
            {
                if (backup.Length > 0 && Directory.Exists(backup)) await Placement.Move(backup, destination);
                throw;
            }
            // Re-hashes after the move. On a mismatch, the bad copy goes to a "-failed-" folder
            // and the backup is restored before reporting worldIntegrity.
            if (await hashes.DirectoryHash(destination, true) != world.Sha256)
            {
                if (backup.Length > 0 && Directory.Exists(backup))
                {
                    var failed = Path.Combine(worldsRoot, ".7d2d-world-backups", world.Folder + "-failed-" + Guid.NewGuid().ToString("N"));
                    await Placement.Move(destination, failed);
                    await Placement.Move(backup, destination);
                }
                throw new ClientFailure("worldIntegrity");
            }
            await hashes.Flush();
            Emit("worldReady", world.Folder, end);
        }
        finally
        {
            // After a successful swap the stage no longer exists; on any failure its partial
            // contents are deleted.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }
    /// <summary>
    /// Index 0 is the game's Mods folder and index 1 is the legacy folder. Placement records and
    /// BackupDirectory use these indices.
    /// </summary>
    private string[] Roots(string game) => new[] { Path.Combine(game, "Mods"), legacy };

    /// <summary>
    /// Throws gameRunning if any process with either name has not exited. Each Process object is
    /// disposed as soon as it is checked.
    /// </summary>
    public static void AssertIdle()
    {
        foreach (var name in new[] { "7DaysToDie", "7DaysToDie_EAC" })
            foreach (var process in Process.GetProcessesByName(name))
                using (process)
                    if (!process.HasExited) throw new ClientFailure("gameRunning");
    }

    /// <summary>
    /// Requires an absolute path whose folder contains the game executable, and returns it
    /// normalized.
    /// </summary>
    private string Game()
    {
        var game = Settings.Value.GamePath;
        if (!Path.IsPathFullyQualified(game) || !File.Exists(Path.Combine(game, "7DaysToDie.exe"))) throw new ClientFailure("gameFolder");
        Paths.Plain(game); Paths.Plain(Path.Combine(game, "7DaysToDie.exe"));
        return Path.GetFullPath(game);
    }

    /// <summary>
    /// Moves every non-builtin folder whose name is not in the manifest (case-insensitive) into one
    /// timestamped "Personal-" batch per root. The enumeration is copied to an array first because
    /// folders are moved during the loop.
    /// </summary>
    private async Task Quarantine(Manifest manifest, string[] roots, Placement placement)
    {
        var allowed = new HashSet<string>(manifest.Mods.Select(m => m.Folder), StringComparer.OrdinalIgnoreCase);
                var stamp = "Personal-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid();
        for (var index = 0; index < roots.Length; index++)
        {
            var root = roots[index]; Paths.Plain(root);
            if (!Directory.Exists(root)) continue;
            foreach (var path in Directory.EnumerateDirectories(root).ToArray())
            {
                Paths.Plain(path);
                if (Paths.Builtin(path) || allowed.Contains(Path.GetFileName(path))) continue;
                idle(); await Placement.Move(path, Path.Combine(placement.BackupDirectory(index), stamp, Path.GetFileName(path)));
            }
        }
    }

    /// <summary>
    /// Returns false when another operation holds the gate or no update is needed. Returns true
    /// once a restart into the update has been started.
    /// </summary>
    public async Task<bool> StartupUpdate()
    {
        if (!await operation.WaitAsync(0)) return false;
        try { percent = 0; return await Update(false); }
        finally { operation.Release(); }
    }
    /// <summary>
    /// The update check reports 0–8 percent, then 9 while starting the update. Restarting fires
    /// only after Start returns.
    /// </summary>
    private async Task<bool> Update(bool play)
    {
        var updater = new Updates(network, Profile, Settings, executable, RuntimeVersion);
        var plan = await updater.Check(play, value => Emit("update", "", value * 8));
        if (plan == null) return false;
        idle(); Emit("restarting", "", 9); await updater.Start(plan); Restarting?.Invoke(); return true;
    }

    /// <summary>
    /// Progress layout: 0 preparing, up to 9 for an update, 10–34 for the world, 35–51 checking,
    /// 52–94 downloading and installing, 97 launching, 100 done. With full set, cached hashes are
    /// cleared and folders are re-hashed.
    /// </summary>
    public async Task Check(bool play, bool full = false)
    {
        if (!await operation.WaitAsync(0)) throw new ClientFailure("busy");
        try
        {
            // The file lock is held for the rest of the try block and released before the
            // semaphore.
            using var gameLock = AcquireGameLock();
            percent = 0; idle(); var game = Game(); await Settings.Save(); Emit("preparing", "", 0);
            // When a restart into an update begins, play stops here and nothing is installed.
            if (play && await Update(true)) return;
            var manifest = await FreshManifest(); PasswordRequired?.Invoke(manifest.GamePasswordRequired);
            // Auto-connect to a password-protected server needs a stored password, so this fails
            // before any download.
            if (play && Settings.Value.AutoConnect && manifest.GamePasswordRequired && Settings.Password() == "")
                throw new ClientFailure("passwordRequired");
            var roots = Roots(game);
            var placement = new Placement(roots, Path.Combine(Settings.Root, "placement.json"), hashes, idle);
            await placement.PrepareBackups();
            if (play) await EnsureWorld(manifest.World, 10, 34);
            if (full) hashes.Clear();
            var pending = new List<(Mod, string?)>();
            for (var index = 0; index < manifest.Mods.Count; index++)
            {
                var mod = manifest.Mods[index]; Emit("checking", mod.Name.Length > 0 ? mod.Name : mod.Folder, 35 + 16.0 * index / Math.Max(1, manifest.Mods.Count));
                var matches = placement.Locations(mod.Folder);
                // A mod counts as current only if it has exactly one recorded location, in root 0,
                // under the exact folder name, and its hash matches. Otherwise, any recorded copy
                // with the right hash becomes the install source, avoiding a download.
                var current = matches.Count == 1 && matches[0].Root == 0 && matches[0].Folder == mod.Folder;
                if (current) current = await hashes.DirectoryHash(Path.Combine(roots[0], mod.Folder), full) == mod.Sha256;
                if (current) continue;
                string? existing = null;
                foreach (var old in matches)
                {
                    var source = Path.Combine(roots[old.Root], old.Folder);
                    if (await hashes.DirectoryHash(source, full) == mod.Sha256) { existing = source; break; }
                }
                pending.Add((mod, existing));
            }
            // At least 1, so the progress division works even when nothing is pending.
            var total = Math.Max(1L, pending.Sum(m => m.Item1.ArchiveBytes));
            long completed = 0;
            foreach (var (mod, existing) in pending)
            {
                idle();
                var archive = Path.Combine(Settings.Root, "Cache", Path.GetFileName(mod.Archive));
                // Each mod gets a slice of 52–94 proportional to its archive size. With pending
                // mods of 30 and 10 units, the first spans 52–83.5 and the second 83.5–94.
                // Downloads fill 75% of a slice, and installing reports 80%.
                var downloadLower = 52 + 42.0 * completed / total;
                var downloadUpper = 52 + 42.0 * (completed + mod.ArchiveBytes) / total;
                // Downloads only when no reusable folder exists and the cached archive is missing,
                // the wrong size or the wrong hash.
                if (existing == null && (!File.Exists(archive) || new FileInfo(archive).Length != mod.ArchiveBytes || await hashes.FileHash(archive, true) != mod.ArchiveSha256))
                    await network.Download(Profile.Modpack.BaseUrl.TrimEnd('/') + "/" + mod.Archive, archive, mod.ArchiveBytes, mod.ArchiveSha256,
                        value => Emit("downloading", mod.Name, downloadLower + (downloadUpper - downloadLower) * 0.75 * value));
                Emit("installing", mod.Name, downloadLower + (downloadUpper - downloadLower) * 0.8);
                await placement.Install(mod, archive, existing);
                completed += mod.ArchiveBytes; Emit("installing", mod.Name, downloadUpper);
            }
            // Runs after the installs so newly placed manifest folders are already in place and
            // are kept.
            await Quarantine(manifest, roots, placement);
            await hashes.Flush();
            if (play)
            {
                idle(); Emit("launching", "", 97);
                // The request file holds four lines: the Unix time in milliseconds, host, port and
                // password, written as UTF-8 without a BOM. With auto-connect off, any leftover
                // request is deleted so no stale connection is made.
                var request = Path.Combine(bridgeDirectory, "connect-request.txt");
                Paths.Plain(request);
                Directory.CreateDirectory(Path.GetDirectoryName(request)!);
                if (Settings.Value.AutoConnect)
                {
                    await File.WriteAllTextAsync(request,
                        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "\n" + manifest.GameHost + "\n" + manifest.GamePort + "\n" + Settings.Password(),
                        new UTF8Encoding(false));
                }
                else if (File.Exists(request))
                    File.Delete(request);
                var logs = Path.Combine(Settings.Root, "GameLogs"); Directory.CreateDirectory(logs);
                // If launching fails, the request file is removed before the error propagates.
                try { await launch(game, Path.Combine(logs, "client-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid() + ".log")); }
                catch { if (File.Exists(request)) File.Delete(request); throw; }
                Emit("launched", "", 100);
            }
            else Emit("ready", "", 100);
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Runs the helper with the game folder and log path, plus reporting arguments when diagnostics
    /// are shared. Both output streams are read before waiting so a full pipe cannot stall the
    /// helper. The wait is limited to 15 seconds, and a non-zero exit code fails.
    /// </summary>
    private async Task<int> Launch(string game, string log)
    {
        Paths.Plain(helper);
        if (!File.Exists(helper)) throw new ClientFailure("gameStart");
        var startInfo = new ProcessStartInfo(helper) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = game
        };
        startInfo.ArgumentList.Add(game); startInfo.ArgumentList.Add(log);
        if (Settings.Value.ShareDiagnostics)
        {
            var endpoint = DiagnosticsEndpoint();
            if (endpoint != null)
            {
                startInfo.ArgumentList.Add("--report"); startInfo.ArgumentList.Add(endpoint);
                startInfo.ArgumentList.Add(Settings.Value.InstallationId); startInfo.ArgumentList.Add(Profile.ProfileId);
                startInfo.ArgumentList.Add(Profile.GameVersion); startInfo.ArgumentList.Add(RuntimeVersion);
            }
        }
        using var process = Process.Start(startInfo) ?? throw new ClientFailure("gameStart");
        var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        await process.WaitForExitAsync(timeout.Token);
        await error;
        if (process.ExitCode != 0) throw new ClientFailure("gameStart");
        using var document = JsonDocument.Parse(await output);
        var root = document.RootElement;
        // The helper's JSON must give a positive pid, a creationMitigationPolicy string equal to
        // the shown value, and aslrFlags with both bit 0 and bit 2 set (mask 0b101). Otherwise the
        // start is reported as failed.
        if (!root.TryGetProperty("pid", out var pid) || pid.GetInt32() <= 0 ||
            root.GetProperty("creationMitigationPolicy").GetString() != "0x110000" ||
            (root.GetProperty("aslrFlags").GetInt32() & 0b101) != 0b101)
            throw new ClientFailure("gameStart");
        return pid.GetInt32();
    }

    /// <summary>
    /// With restore, folders from personal backup batches go back into their root. A folder is
    /// restored only if its name is valid, it is not builtin, it is not in the manifest, and no
    /// folder with that name (case-insensitive) already exists. Without restore, manifest-listed
    /// folders are moved into "Removed-" backups.
    /// </summary>
    public async Task Maintain(bool restore)
    {
        if (!await operation.WaitAsync(0)) throw new ClientFailure("busy");
        try
        {
            using var gameLock = AcquireGameLock();
            idle(); var game = Game(); var roots = Roots(game);
            var manifest = await FreshManifest();
            var placement = new Placement(roots, Path.Combine(Settings.Root, "placement.json"), hashes, idle);
            await placement.PrepareBackups();
            var allowed = new HashSet<string>(manifest.Mods.Select(m => m.Folder), StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < roots.Length; index++)
            {
                var root = roots[index];
                if (restore)
                {
                    foreach (var batch in placement.PersonalBatches(index))
                    {
                        Paths.Plain(root); Directory.CreateDirectory(root);
                        foreach (var source in Directory.EnumerateDirectories(batch))
                        {
                            Paths.Plain(source);
                            var name = Path.GetFileName(source);
                            if (Paths.Folder(name) && !Paths.Builtin(source) && !allowed.Contains(name) && !Directory.EnumerateDirectories(root).Any(p => Path.GetFileName(p).Equals(name, StringComparison.OrdinalIgnoreCase)))
                            { idle(); await Placement.Move(source, Path.Combine(root, name)); }
                        }
                    }
                    continue;
                }
                if (!Directory.Exists(root)) continue;
                foreach (var path in Directory.EnumerateDirectories(root).ToArray())
                    if (allowed.Contains(Path.GetFileName(path)) && !Paths.Builtin(path)) { idle(); await Placement.Move(path, Path.Combine(placement.BackupDirectory(index), "Removed-" + Guid.NewGuid(), Path.GetFileName(path))); }
            }
        }
        finally { operation.Release(); }
    }
    /// <summary>
    /// Releases the HTTP helper and the operation gate; neither the gate nor the network may be
    /// used afterwards.
    /// </summary>
    public void Dispose() { network.Dispose(); operation.Dispose(); }
    /// <summary>
    /// Opening with FileShare.None makes the lock exclusive across processes. A holder elsewhere
    /// causes an IOException, reported as busy. The caller releases the lock by disposing the
    /// stream.
    /// </summary>
    private FileStream AcquireGameLock()
    {
        Paths.Plain(lockRoot); Directory.CreateDirectory(lockRoot);
        var path = Path.Combine(lockRoot, "game-operation.lock");
        Paths.Plain(path);
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new ClientFailure("busy"); }
    }
}
