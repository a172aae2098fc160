/*
 * Runs the built GameLauncher.exe under mono with a fresh HOME folder on each call, then checks
 * its exit code, its output and what it sends over the network. One test starts it without a game
 * executable. The other creates a self-signed localhost certificate and adds it to mono's user
 * store under that same HOME. It then serves TLS on a loopback port, reads each HTTP request by
 * hand and unpacks the gzip body. It checks that the monitor posted exactly one JSON report with
 * the expected fields and redacted log text.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace TALRILIX.Tests;

/// <summary>Runs the built GameLauncher.exe under Mono, as the launcher starts it.</summary>
public class GameLauncherTests
{
    /// <summary>
    /// Looks for GameLauncher.exe anywhere under GameLauncher/bin, two folders above this source
    /// file's folder, which it finds through CallerFilePath. It takes the newest copy by write
    /// time, so a stale build configuration is not picked. First throws if no build exists.
    /// </summary>
    static string Exe([System.Runtime.CompilerServices.CallerFilePath] string source = "") =>
        Directory.GetFiles(Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source)!, "..", "..", "GameLauncher", "bin")), "GameLauncher.exe", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();

    static async Task<(int Code, string Output, string Error)> Mono(string home, params string[] args)
    {
        var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        // HOME is set on each call so that mono's per-user state, including the certificate store
        // filled by cert-sync, comes from the given folder.
        start.Environment["HOME"] = home;
        foreach (var arg in args.Prepend(Exe())) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Both pipes are drained before the wait. A child that fills a pipe buffer would otherwise
        // block, and the wait would never end.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // The token cancels the wait after two minutes, so a hung launcher fails the test instead
        // of stalling it.
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
        return (process.ExitCode, await output, await error);
    }

    [Fact]
    public async Task A_launch_without_the_game_executable_exits_1_naming_only_the_exception()
    {
        var game = Support.Temp();
        // The game folder is new and empty, so the executable the launcher needs is absent. The
        // arguments are the game folder and a log path inside it.
        var (code, output, error) = await Mono(Support.Temp(), game, Path.Combine(game, "logs", "client.log"));
        Assert.Equal((1, "", "FileNotFoundException: launch rejected"), (code, output, error.Trim()));
        // With only the game folder as argument, the exit code must be 64.
        Assert.Equal(64, (await Mono(Support.Temp(), game)).Code);
    }

    [Fact]
    public async Task The_monitor_posts_one_redacted_gzip_report_while_the_game_lives()
    {
        var home = Support.Temp();
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pem = Support.Write(Path.Combine(home, "cert.pem"), certificate.ExportCertificatePem());
        // Imports the certificate into mono's per-user store under the same HOME, so the
        // launcher's HTTPS client accepts the local server.
        using (var sync = Process.Start(new ProcessStartInfo("cert-sync", ["--user", pem]) { Environment = { ["HOME"] = home }, RedirectStandardOutput = true })!)
            await sync.WaitForExitAsync();

        // Port 0 lets the system choose a free port, which is read back when the endpoint is
        // built.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var reports = new List<string>();
        var serving = Task.Run(async () =>
        {
            // The loop runs until listener.Stop makes the pending accept throw. The task is never
            // awaited, so that exception ends only the loop.
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(certificate);
                // The request head is read one byte at a time until the blank line, so no body
                // bytes are consumed.
                var head = "";
                while (!head.EndsWith("\r\n\r\n")) head += (char)tls.ReadByte();
                // A client that sends Expect: 100-continue waits for this reply before it sends
                // the body.
                if (head.Contains("Expect: 100-continue", StringComparison.OrdinalIgnoreCase)) await tls.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray());
                // [15..] drops the 15 characters of "Content-Length:". For example,
                // "Content-Length: 123" leaves " 123", which int.Parse reads as 123.
                var body = new byte[int.Parse(head.Split("\r\n").First(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))[15..])];
                await tls.ReadExactlyAsync(body);
                using var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress);
                // The server task adds reports and the test thread reads them, hence the lock.
                lock (reports) reports.Add(new StreamReader(gzip).ReadToEnd());
                await tls.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
        });
        var log = Support.Write(Path.Combine(home, "client.log"), "loading /home/alice/game\nERR Login failed password=hunter2\nINF done\n");
        // A three-second sleep process supplies a live process id for the monitor to watch.
        using var game = Process.Start("sleep", "3");
        var endpoint = $"https://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/api/v1/client-errors";
        var installation = Guid.NewGuid().ToString("D");

        // Arguments in order: --monitor, process id, log path, endpoint, installation id, profile
        // id, game version, launcher version.
        var (code, _, _) = await Mono(home, "--monitor", game.Id.ToString(), log, endpoint, installation, "test-profile", "2.1", "2.2.4");
        // Stopping the listener after the monitor exits ends the server loop.
        listener.Stop();

        Assert.Equal(0, code);
        using var report = JsonDocument.Parse(Assert.Single(reports));
        string Field(string name) => report.RootElement.GetProperty(name).GetString()!;
        Assert.Equal((installation, "test-profile", "2.1", "2.2.4", "game-log"), (Field("installationId"), Field("profileId"), Field("gameVersion"), Field("launcherVersion"), Field("category")));
        // The message is the ERR line alone, with the value after password= replaced.
        Assert.Equal("ERR Login failed password=[redacted]", Field("message"));
        // The whole log is sent, and the /home/alice prefix also becomes <user-path>.
        Assert.Equal("loading <user-path>/game\nERR Login failed password=[redacted]\nINF done\n", Field("log"));
    }
}
