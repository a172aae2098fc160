/*
 * Checks a runtime feed for a newer launcher build, downloads it, and swaps it in for the running
 * executable through a helper process. Check builds an UpdatePlan. Start copies the current
 * executable as a helper, writes the plan encrypted for the current user, and launches the helper
 * with --apply-update. Apply runs inside that helper: it re-validates the plan, waits for the
 * original process to exit, re-verifies the download, then calls Replace. Replace swaps the file,
 * keeps a backup, and restores that backup if the new build fails to start.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace TALRILIX.ClientCore;

public sealed class Updates(Network network, Profile profile, SettingsStore settings, string executable, string version)
{
    /// <summary>
    /// Start and Apply both use this entropy, so the plan decrypts only with the same value under
    /// the same Windows user.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("7TALRILIX.NativeUpdater.v1");
    /// <summary>
    /// Compares the strings as System.Version values, so "1.10.0" is newer than "1.9.0". If either
    /// string fails to parse, the result is false and no update is offered.
    /// </summary>
    public static bool Newer(string candidate, string current)
    {
        return Version.TryParse(candidate, out var first) && Version.TryParse(current, out var second) && first > second;
    }

    /// <summary>
    /// Returns null when no feed is configured, when the feed version is not newer, or when there
    /// is no asset for this runtime identifier. Otherwise it downloads the asset, passing its
    /// expected size and hash to the download.
    /// </summary>
    public async Task<UpdatePlan?> Check(bool play, Action<double> progress)
    {
        if (string.IsNullOrEmpty(profile.Updates.RuntimeManifestUrl)) return null;
        var feed = await network.GetJson<RuntimeFeed>(profile.Updates.RuntimeManifestUrl, 1L << 20, 15);
        if (!Newer(feed.Version, version) || !feed.Platforms.TryGetValue(RuntimeInformation.RuntimeIdentifier, out var asset)) return null;
        var nonce = Guid.NewGuid().ToString("D");
        // The download lands in the per-profile Updates folder, the only place Apply accepts.
        var source = Path.Combine(settings.Root, "Updates", nonce + ".exe");
        // The asset URL is resolved as a Uri relative to the manifest address, so a relative asset
        // path works.
        await network.Download(new Uri(Network.Address(profile.Updates.RuntimeManifestUrl), asset.Url).AbsoluteUri, source, asset.Bytes, asset.Sha256, progress);
        using var self = Process.GetCurrentProcess();
        // ParentStarted pairs with Parent so Apply can tell this process apart from a later one
        // that reuses its id. CreatedAt starts Apply's ten-minute window.
        return new UpdatePlan { Nonce = nonce, CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Parent = Environment.ProcessId, ParentStarted = self.StartTime.ToUniversalTime().Ticks, Target = executable, Source = source, Hash = asset.Sha256.ToLowerInvariant(), Bytes = asset.Bytes, Play = play, ProfileId = profile.ProfileId, Version = feed.Version };
    }

    public async Task Start(UpdatePlan plan)
    {
        // A resume record keyed by the nonce is saved first. The relaunched build receives
        // --resume-play and that nonce, and can use them to find it.
        if (plan.Play) { settings.Value.Resume = new() { Nonce = plan.Nonce, ProfileId = profile.ProfileId, Version = plan.Version, GamePath = settings.Value.GamePath, CreatedAt = plan.CreatedAt }; await settings.Save(); }
        var root = Path.GetDirectoryName(plan.Source)!; var planFile = Path.Combine(root, plan.Nonce + ".plan"); var helper = Path.Combine(root, plan.Nonce + "-helper.exe");
        Paths.Plain(helper);
        // The helper is a separate copy of the running executable, so it can overwrite the
        // original once this process exits.
        File.Copy(executable, helper, false);
        await File.WriteAllBytesAsync(planFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Write(plan)), Entropy, DataProtectionScope.CurrentUser));
        using var process = Process.Start(new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root, ArgumentList = { "--apply-update", planFile } }) ?? throw new ClientFailure("updateFailed");
    }
    public static async Task Apply(string planFile, string helperExecutable)
    {
        Paths.Plain(planFile);
        // The file size is capped at 64 KiB before the file is read and decrypted.
        if (new FileInfo(planFile).Length > 65536) throw new ClientFailure("updateInvalid");
        var plan = Json.Read<UpdatePlan>(Encoding.UTF8.GetString(ProtectedData.Unprotect(await File.ReadAllBytesAsync(planFile), Entropy, DataProtectionScope.CurrentUser)));
        var authorized = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7TALRILIX-Client-Launcher", "Profiles", plan.ProfileId, "Updates");
        var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - plan.CreatedAt;
        // Each path must be exactly the nonce-named file under the profile's Updates folder. The
        // plan must be 0 to 600000 ms old. The target must be a fully qualified .exe outside that
        // folder.
        if (!Paths.Folder(plan.ProfileId) || !Guid.TryParseExact(plan.Nonce, "D", out _) || !Paths.Hash(plan.Hash) || age < 0 || age > 10 * 60 * 1000 || Path.GetFullPath(plan.Source) != Path.Combine(authorized, plan.Nonce + ".exe") || Path.GetFullPath(planFile) != Path.Combine(authorized, plan.Nonce + ".plan") || Path.GetFullPath(helperExecutable) != Path.Combine(authorized, plan.Nonce + "-helper.exe") || !Path.IsPathFullyQualified(plan.Target) || Path.GetExtension(plan.Target) != ".exe" || plan.Target.StartsWith(authorized, StringComparison.OrdinalIgnoreCase)) throw new ClientFailure("updateInvalid");
        Paths.Plain(plan.Target);
        Paths.Plain(plan.Source);
        var oldBundle = await Embedded.Read(helperExecutable);
        var target = await Embedded.Read(plan.Target);
        // The helper is a copy of the old launcher. Both it and the target must embed a bundle for
        // the plan's profile.
        if (oldBundle?.Profile.ProfileId != plan.ProfileId || target?.Profile.ProfileId != plan.ProfileId) throw new ClientFailure("updateInvalid");
        try
        {
            // GetProcessById throws ArgumentException when no process has that id; catching it
            // treats the parent as already exited. A live parent must match the recorded start
            // time and executable path. If the wait runs past 60 s, it throws and aborts the
            // update.
            using var parent = Process.GetProcessById(plan.Parent);
            if (parent.StartTime.ToUniversalTime().Ticks != plan.ParentStarted || !string.Equals(parent.MainModule?.FileName, plan.Target, StringComparison.OrdinalIgnoreCase)) throw new ClientFailure("updateInvalid");
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await parent.WaitForExitAsync(timeout.Token);
        }
        catch (ArgumentException) { }
        // Size and hash are checked again after the wait, just before the file is used.
        if (new FileInfo(plan.Source).Length != plan.Bytes)
        {
            throw new ClientFailure("updateInvalid");
        }
        await using (var input = File.OpenRead(plan.Source))
        {
            if (Convert.ToHexStringLower(await SHA256.HashDataAsync(input)) != plan.Hash)
            {
                throw new ClientFailure("updateInvalid");
            }
        }
        var staged = await Embedded.Read(plan.Source);
        // The staged build must be a launcher for the same profile, carry exactly the planned
        // version, and keep the same modpack id.
        if (staged?.Purpose != "launcher" || staged.Profile.ProfileId != plan.ProfileId || staged.Profile.RuntimeVersion != plan.Version || staged.Profile.Modpack.PackId != oldBundle.Profile.Modpack.PackId) throw new ClientFailure("updateInvalid");
        await Replace(plan, async start =>
        {
            using var child = Process.Start(start) ?? throw new ClientFailure("updateFailed");
            // A child still running after 1.5 s counts as started. A child that already exited
            // with a nonzero code throws, which makes Replace restore the backup.
            await Task.Delay(1500);
            if (child.HasExited && child.ExitCode != 0) throw new ClientFailure("updateFailed");
        });
        // The plan file and the download are deleted only after Replace returns without error.
        File.Delete(planFile);
        File.Delete(plan.Source);
    }
    public static async Task Replace(UpdatePlan plan, Func<ProcessStartInfo, Task> startReplacement)
    {
        if (!Guid.TryParseExact(plan.Nonce, "D", out _) || !Path.IsPathFullyQualified(plan.Target) || !Path.IsPathFullyQualified(plan.Source) || Path.GetFullPath(plan.Target) == Path.GetFullPath(plan.Source)) throw new ClientFailure("updateInvalid");
        Paths.Plain(plan.Target);
        Paths.Plain(plan.Source);
        // Both files sit beside the target, for example launcher.exe.<nonce>.new and
        // launcher.exe.<nonce>.previous, so they stay on the target's volume for File.Replace.
        var temporary = plan.Target + "." + plan.Nonce + ".new";
        var backup = plan.Target + "." + plan.Nonce + ".previous";
        File.Copy(plan.Source, temporary, false);
        // Flushing with true forces the copied bytes to disk before they are hashed and swapped
        // in.
        await using (var stream = new FileStream(temporary, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            stream.Flush(true);
        }
        await using (var verified = File.OpenRead(temporary))
        {
            // The temporary copy is hashed, because File.Replace installs that copy and not the
            // source.
            if (verified.Length != plan.Bytes || !Paths.Hash(plan.Hash) || Convert.ToHexStringLower(await SHA256.HashDataAsync(verified)) != plan.Hash.ToLowerInvariant()) throw new ClientFailure("updateInvalid");
        }
        File.Replace(temporary, plan.Target, backup);
        try
        {
            var start = new ProcessStartInfo(plan.Target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(plan.Target)! };
            if (plan.Play)
            {
                start.ArgumentList.Add("--resume-play");
                start.ArgumentList.Add(plan.Nonce);
            }
            await startReplacement(start);
        }
        catch
        {
            // After any start failure, the backup goes back onto the target and the rejected build
            // is kept as .failed before the error is rethrown.
            File.Replace(backup, plan.Target, plan.Target + "." + plan.Nonce + ".failed");
            throw;
        }
    }
}
