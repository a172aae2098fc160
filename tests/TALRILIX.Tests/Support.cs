/*
 * Shared helpers for the tests. They create unique temp folders and write files along with their
 * parent folders. They find a free loopback port, build Profiles that point at a local server, zip
 * a mod folder into a hashed Mod, and pack a launcher executable. Site combines these: it serves a
 * Root folder through Server and creates an Engine that records progress and launches instead of
 * starting a game.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using TALRILIX.ClientCore;
using TALRILIX.ModpackServer;

namespace TALRILIX.Tests;

static class Support
{
    // LocalApplicationData and ApplicationData follow these variables on Linux and must exist.
    [ModuleInitializer]
    internal static void Folders()
    {
        // A module initializer runs before any test in the assembly, so every later lookup sees
        // these folders.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Temp());
    }

    /// <summary>
    /// Each call creates and returns a new folder with a GUID in its name, so tests never share
    /// state.
    /// </summary>
    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talrilix-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The port is free once Stop returns, but nothing reserves it until the server binds it.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Points the pack and update URLs at loopback http, the only plain http the client accepts.
    /// </summary>
    public static Profile Profile(int port, string id = "test-profile", int revision = 1, int gamePort = 26900) => new()
    {
        ProfileId = id, Revision = revision, Server = new() { Host = "127.0.0.1", Port = gamePort },
        Modpack = new() { PackId = "pack", BaseUrl = $"http://127.0.0.1:{port}/pack" },
        Updates = new() { ProfileUrl = $"http://127.0.0.1:{port}/profile.json" }
    };

    /// <summary>Zips a folder's files and returns the mod that describes it, hashed as the server would.</summary>
    public static async Task<Mod> Zip(string folder, string archive)
    {
        // CreateFromDirectory throws if the archive exists, so an earlier zip is removed first.
        if (File.Exists(archive)) File.Delete(archive);
        ZipFile.CreateFromDirectory(folder, archive);
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        // Hashing uses a fresh cache with true, so the hash is read from the files and never from
        // a stored entry.
        return new Mod { Folder = Path.GetFileName(folder), Name = Path.GetFileName(folder), Files = files.Length, Bytes = files.Sum(f => new FileInfo(f).Length), Sha256 = await new Hashes(Temp()).DirectoryHash(folder, true), Archive = "mods/" + Path.GetFileName(archive) };
    }

    /// <summary>
    /// Writes the profile and a small template file, then packs them into "&lt;purpose&gt;.exe" in
    /// a new folder. A null site is passed as an empty string.
    /// </summary>
    public static async Task<string> Pack(Profile profile, string purpose, string? site = null)
    {
        var folder = Temp();
        var profileFile = Write(Path.Combine(folder, "profile.json"), Json.Write(profile));
        var template = Write(Path.Combine(folder, "template.exe"), "MZ template launcher");
        var output = Path.Combine(folder, purpose + ".exe");
        await Packer.Pack(template, profileFile, output, purpose, site ?? "");
        return output;
    }
}

/// <summary>A site folder served by the stand-in server, and an engine joined to it as MainWindow joins one.</summary>
sealed class Site : IDisposable
{
    public readonly string Root = Support.Temp();
    public readonly string Data = Support.Temp();
    public readonly string Game = Support.Temp();
    /// <summary>
    /// Legacy is a Mods folder inside its own temp folder, so it sits outside Game.
    /// </summary>
    public readonly string Legacy = Path.Combine(Support.Temp(), "Mods");
    public readonly string Bridge = Support.Temp();
    public readonly int Port = Support.FreePort();
    /// <summary>
    /// Stages receives every Changed event, and Launches receives the game and log path of each
    /// launch.
    /// </summary>
    public readonly List<Progress> Stages = [];
    public readonly List<(string Game, string Log)> Launches = [];
    public Profile Profile;
    Server? server;

    public Site(int revision = 1)
    {
        // Eight hex characters from a GUID keep profile ids apart between sites.
        Profile = Support.Profile(Port, "site-" + Guid.NewGuid().ToString("N")[..8], revision);
        // A 7DaysToDie.exe file makes Game look like an installed game.
        Support.Write(Path.Combine(Game, "7DaysToDie.exe"), "game");
    }

    public string Mod(string folder, string file, string text) => Support.Write(Path.Combine(Root, "pack", "mods", folder, file), text);

    public async Task<Engine> Start(Profile? served = null, string executable = "Launcher.exe")
    {
        // The server starts on the first call only. A later Start reuses it, and served has an
        // effect only on that first call.
        if (server == null)
        {
            Support.Write(Path.Combine(Root, "profile.json"), Json.Write(served ?? Profile));
            server = new Server(Root, Port);
            await server.Start();
        }
        // The engine gets a JSON round-trip copy of Profile, so later changes to one do not reach
        // the other. The launch callback records its arguments and returns 42 without starting a
        // process.
        var engine = new Engine(new Bundle { Schema = 1, Profile = Json.Read<Profile>(Json.Write(Profile)) }, executable, "GameLauncher.exe", Data, Legacy, () => { },
            (game, log) => { Launches.Add((game, log)); return Task.FromResult(42); }, Bridge);
        engine.Changed += Stages.Add;
        await engine.Initialize();
        // GamePath is set after Initialize, which would otherwise load its own settings over it.
        engine.Settings.Value.GamePath = Game;
        return engine;
    }

    public void Dispose() => server?.Dispose();
}
