// Stand-in for the server toolkit: `serve` runs its web side on loopback, `pack` makes a
// bundle-carrying launcher the way the toolkit makes a setup exe.
using System.Text;
using TALRILIX.ClientCore;
using TALRILIX.ModpackServer;

if (args.Length >= 2 && args[0] == "serve")
{
    var index = Array.IndexOf(args, "--port");
    var port = index > 0 && index + 1 < args.Length ? int.Parse(args[index + 1]) : 8080;
    using var server = new Server(args[1], port);
    await server.Start();
    Console.WriteLine($"Serving {args[1]} on http://127.0.0.1:{port}/ (Ctrl+C stops)");
    await Task.Delay(Timeout.Infinite);
}
else if (args.Length >= 4 && args[0] == "pack")
{
    string Option(string name, string fallback) { var at = Array.IndexOf(args, name); return at > 0 && at + 1 < args.Length ? args[at + 1] : fallback; }
    await Packer.Pack(args[1], args[2], args[3], Option("--purpose", "install"), Option("--site", ""));
}
else
{
    Console.Error.WriteLine("usage: serve <site> [--port N] | pack <exe> <profile.json> <out> [--purpose install|launcher] [--site <site>]");
    return 64;
}
return 0;

namespace TALRILIX.ModpackServer
{
    public static class Packer
    {
        public static async Task Pack(string exe, string profileFile, string output, string purpose, string site)
        {
            var profile = Json.Read<Profile>(await File.ReadAllTextAsync(profileFile));
            profile.Validate();
            var bundle = new Bundle { Schema = 1, Purpose = purpose, Profile = profile };
            if (site != "")
            {
                foreach (var (kind, raw) in new[] { ("background", profile.Theme.BackgroundUrl), ("icon", profile.Theme.IconUrl) })
                {
                    if (raw.Length == 0) continue;
                    // Theme URLs are read as paths on the site, the same ones the server serves.
                    var data = await File.ReadAllBytesAsync(Paths.Inside(site, Uri.UnescapeDataString(new Uri(new Uri("http://site/profile.json"), raw).AbsolutePath.TrimStart('/'))));
                    bundle.Assets[kind] = new Asset { Mime = data.Length >= 12 && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" ? "image/webp" : "image/png", Data = Convert.ToBase64String(data) };
                }
                foreach (var language in profile.Locales)
                {
                    var locale = Path.Combine(site, "locales", language + ".json");
                    if (File.Exists(locale)) bundle.Locales[language] = Json.Read<Locale>(await File.ReadAllTextAsync(locale));
                }
            }
            File.Copy(exe, output, true);
            await using var file = new FileStream(output, FileMode.Append, FileAccess.Write);
            await Embedded.WriteBlock(file, bundle);
        }
    }
}
