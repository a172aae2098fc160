/*
 * Installs, refreshes and removes a per-user copy of a launcher executable for one profile,
 * together with desktop and Start menu shortcuts and an Uninstall entry under the current user's
 * registry. Install takes two exclusive file locks, checks that any existing executable and
 * shortcuts belong to the same profile, and asks running copies of the target to close. It then
 * calls PlaceRuntime, which writes and verifies the new executable before running Register as a
 * callback. Removal has two steps: Remove copies the running executable to a GUID-named file and
 * starts it with the parent's id and start time. FinishRemove, running from that copy, waits for
 * the parent, compares hashes and deletes the executable, the shortcuts that point at it, and the
 * registry key.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace TALRILIX.ClientCore
{
    public static class Installation
    {
        /// <summary>
        /// Validate runs before ProfileId becomes a path segment, giving one folder per profile
        /// under LocalApplicationData\Programs\7TALRILIXLaunchers.
        /// </summary>
        public static string Root(Profile p)
        {
            p.Validate();
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "7TALRILIXLaunchers", p.ProfileId);
        }
        /// <summary>
        /// Register, RefreshInstalled and FinishRemove all use this subkey under HKCU, so they must
        /// agree on it.
        /// </summary>
        static string Key(Profile p) => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\7TALRILIX-" + p.ProfileId;
        /// <summary>
        /// Replaces each invalid file-name character with '_', then trims whitespace and trailing
        /// dots, so "Server: EU." becomes "Server_ EU". If Paths.Folder returns false for the
        /// cleaned value, the fixed name is used instead.
        /// </summary>
        public static string ShortcutName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var value = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            return Paths.Folder(value) ? value : "7 Days to Die";
        }
        /// <summary>
        /// Both paths come from the display name alone, so two profiles with the same name map to
        /// the same files; OwnShortcut's target check keeps them apart.
        /// </summary>
        static string[] Shortcuts(Profile p) => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName(p.DisplayName) + ".lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName(p.DisplayName) + ".lnk")
        };
        /// <summary>
        /// A missing file counts as owned, so a free slot passes. An existing .lnk is read through
        /// WScript.Shell and its target is compared case-insensitively.
        /// </summary>
        static bool OwnShortcut(string path, string target)
        {
            if (!File.Exists(path))
            {
                return true;
            }
            Paths.Plain(path);
            var shell = Type.GetTypeFromProgID("WScript.Shell");
            dynamic wshell = Activator.CreateInstance(shell!)!;
            dynamic link = wshell.CreateShortcut(path);
            try
            {
                return string.Equals((string)link.TargetPath, target, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                // Both COM objects are released in finally, even when reading TargetPath throws.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(wshell);
            }
        }
        static void SaveShortcut(string path, string target, Profile p)
        {
            Paths.Plain(path);
            // Ownership is checked again right before writing, so a shortcut that points elsewhere
            // is never overwritten.
            if (!OwnShortcut(path, target))
            {
                throw new ClientFailure("shortcutConflict");
            }
            var shell = Type.GetTypeFromProgID("WScript.Shell");
            dynamic wshell = Activator.CreateInstance(shell!)!;
            dynamic link = wshell.CreateShortcut(path);
            try
            {
                link.TargetPath = target;
                link.WorkingDirectory = Path.GetDirectoryName(target);
                link.Description = p.DisplayName;
                link.IconLocation = target + ",0";
                link.Save();
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(wshell);
            }
        }
        public static async Task<string> Install(string source, Bundle bundle)
        {
            var common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7TALRILIX-Client-Launcher");
            Paths.Plain(common);
            Directory.CreateDirectory(common);
            // This lock is shared by all profiles. FileShare.None makes a second opener fail with
            // an IOException instead of waiting, and the lock is held until Install returns.
            using var gameLock = new FileStream(Path.Combine(common, "game-operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var p = bundle.Profile;
            var root = Root(p);
            Paths.Plain(root);
            Directory.CreateDirectory(root);
            // A second, per-profile lock sits in the install folder itself.
            using var installLock = new FileStream(Path.Combine(root, ".install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            var target = Path.Combine(root, "Launcher.exe");
            // An executable whose embedded bundle is unreadable also conflicts, because null?.
            // yields null, which never equals ProfileId.
            if (File.Exists(target) && (await Embedded.Read(target))?.Profile.ProfileId != p.ProfileId)
            {
                throw new ClientFailure("installationConflict");
            }
            // Every shortcut is checked before anything is changed, so a conflict leaves the
            // system untouched.
            foreach (var shortcut in Shortcuts(p))
            {
                if (!OwnShortcut(shortcut, target))
                {
                    throw new ClientFailure("shortcutConflict");
                }
            }
            foreach (var existing in Process.GetProcesses())
            {
                using (existing)
                {
                    try
                    {
                        // Reading MainModule can throw Win32Exception or InvalidOperationException
                        // for processes that are inaccessible or have exited; the catches below
                        // skip such processes.
                        if (existing.Id == Environment.ProcessId || !string.Equals(existing.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Asks the window to close, then waits up to 8 seconds; the timeout
                        // surfaces as closeLauncher.
                        existing.CloseMainWindow();
                        using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
                        await existing.WaitForExitAsync(timeout.Token);
                    }
                    catch (Win32Exception)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (OperationCanceledException)
                    {
                        throw new ClientFailure("closeLauncher");
                    }
                }
            }
            // Passing Register as a callback means shortcuts and registry values are written only
            // after the executable is in place, and an exception from Register rolls the file
            // back.
            await PlaceRuntime(source, target, bundle, () => Register(p, target));
            return target;
        }
        static void Register(Profile p, string target)
        {
            foreach (var shortcut in Shortcuts(p))
            {
                SaveShortcut(shortcut, target, p);
            }
            // CreateSubKey opens an existing key or creates it, so re-registering overwrites the
            // values in place.
            using var key = Registry.CurrentUser.CreateSubKey(Key(p));
            key.SetValue("DisplayName", p.DisplayName);
            key.SetValue("DisplayVersion", p.RuntimeVersion);
            key.SetValue("DisplayIcon", target + ",0");
            key.SetValue("InstallLocation", Root(p));
            key.SetValue("UninstallString", "\"" + target + "\" --uninstall");
            key.SetValue("NoModify", 1);
            key.SetValue("NoRepair", 1);
            key.SetValue("Publisher", "7TALRILIX Server Toolkit");
            // Shortcuts at the ProfileId-based names are deleted only when they point at this
            // target.
            foreach (var oldShortcut in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "7TALRILIX-" + p.ProfileId + ".lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "7TALRILIX-" + p.ProfileId, "Launcher.lnk")
            })
            {
                if (File.Exists(oldShortcut) && OwnShortcut(oldShortcut, target))
                {
                    File.Delete(oldShortcut);
                }
            }
        }
        public static void RefreshInstalled(Profile p, string current)
        {
            var root = Root(p);
            var target = Path.Combine(root, "Launcher.exe");
            // This runs only when the current process is the installed copy; any other location
            // returns without changes.
            if (!string.Equals(Path.GetFullPath(current), target, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            using var key = Registry.CurrentUser.OpenSubKey(Key(p));
            // A missing key gives null here, so a removed entry is never recreated.
            if (!string.Equals(key?.GetValue("InstallLocation") as string, root, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // A change in any of the three values, for example RuntimeVersion differing from the
            // stored DisplayVersion, rewrites the shortcuts and every registry value.
            if (key?.GetValue("DisplayVersion") as string != p.RuntimeVersion ||
                key?.GetValue("DisplayName") as string != p.DisplayName ||
                key?.GetValue("UninstallString") as string != "\"" + target + "\" --uninstall")
            {
                Register(p, target);
            }
        }
        public static async Task PlaceRuntime(string source, string target, Bundle bundle, Action register)
        {
            bundle.Profile.Validate();
            Paths.Plain(source);
            Paths.Plain(target);
            // The target must be named Launcher.exe, and the source must differ from it, since the
            // source is read while the target is written.
            if (Path.GetFileName(target) != "Launcher.exe" || string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                throw new ClientFailure("unsafePath");
            }
            if (File.Exists(target) && (await Embedded.Read(target))?.Profile.ProfileId != bundle.Profile.ProfileId)
            {
                throw new ClientFailure("installationConflict");
            }
            var directory = Path.GetDirectoryName(target)!;
            Directory.CreateDirectory(directory);
            var p = bundle.Profile;
            // The temporary file sits in the target directory, so File.Replace and File.Move stay
            // on one volume.
            var temporary = Path.Combine(directory, Guid.NewGuid() + ".new");
            var backup = target + "." + Guid.NewGuid() + ".previous";
            var installed = false;
            var existed = File.Exists(target);
            try
            {
                // The JSON round trip gives an independent copy, so setting Purpose leaves the
                // caller's bundle unchanged.
                var copy = Json.Read<Bundle>(Json.Write(bundle));
                copy.Purpose = "launcher";
                await Embedded.WriteRuntime(source, temporary, copy);
                // The written file is read back, and its purpose, profile id and runtime version
                // must match before it replaces anything.
                var verified = await Embedded.Read(temporary);
                if (verified?.Purpose != "launcher" || verified.Profile.ProfileId != p.ProfileId || verified.Profile.RuntimeVersion != p.RuntimeVersion)
                {
                    throw new ClientFailure("profileInvalid");
                }
                if (File.Exists(target))
                {
                    // File.Replace keeps the previous executable as the .previous backup, which
                    // stays on disk after success.
                    File.Replace(temporary, target, backup);
                }
                else
                {
                    File.Move(temporary, target);
                }
                // From here on, target holds the new build; the catch uses this flag together with
                // existed to decide on rollback.
                installed = true;
                register();
            }
            catch
            {
                // When register fails after an upgrade, the backup is restored and the new build
                // is moved to a .failed file. When it fails after a fresh install, the file is
                // deleted. Failures before installed leave target alone.
                if (installed && existed && File.Exists(backup))
                {
                    File.Replace(backup, target, target + "." + Guid.NewGuid() + ".failed");
                }
                else if (installed && !existed)
                {
                    File.Delete(target);
                }
                throw;
            }
            finally
            {
                // Runs on success and failure alike; after a successful Move or Replace the file
                // no longer exists.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }
        public static async Task Remove(Bundle bundle, string current)
        {
            var target = Path.Combine(Root(bundle.Profile), "Launcher.exe");
            // Only the installed copy may start removal.
            if (!string.Equals(Path.GetFullPath(current), target, StringComparison.OrdinalIgnoreCase))
            {
                throw new ClientFailure("installationConflict");
            }
            Paths.Plain(target);
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "7TALRILIX-Client-Launcher", "Profiles", bundle.Profile.ProfileId, "Uninstall");
            Paths.Plain(directory);
            Directory.CreateDirectory(directory);
            // Windows does not delete a running executable, so a GUID-named copy outside the
            // install folder performs the deletion.
            var copy = Path.Combine(directory, Guid.NewGuid() + ".exe");
            File.Copy(current, copy);
            var start = new ProcessStartInfo(copy) { UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add("--finish-uninstall");
            start.ArgumentList.Add(Environment.ProcessId.ToString());
            // The UTC start-time ticks let the child tell its parent apart from a later process
            // that reuses the same id.
            start.ArgumentList.Add(Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks.ToString());
            var child = Process.Start(start) ?? throw new ClientFailure("updateFailed");
            child.Dispose();
            await Task.CompletedTask;
        }
        public static async Task FinishRemove(string current, int parentId, long started)
        {
            var bundle = await Embedded.Read(current) ?? throw new ClientFailure("profileInvalid");
            var target = Path.Combine(Root(bundle.Profile), "Launcher.exe");
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "7TALRILIX-Client-Launcher", "Profiles", bundle.Profile.ProfileId, "Uninstall");
            // The running file must be a GUID-named file in this profile's Uninstall folder, which
            // is what Remove creates.
            if (!string.Equals(Path.GetDirectoryName(current), directory, StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParse(Path.GetFileNameWithoutExtension(current), out _))
            {
                throw new ClientFailure("unsafePath");
            }
            // GetProcessById throws ArgumentException when the parent has already exited, and that
            // case continues. A mismatch still throws unsafePath, and a 30-second timeout
            // propagates as OperationCanceledException.
            try
            {
                using var parent = Process.GetProcessById(parentId);
                if (parent.StartTime.ToUniversalTime().Ticks != started ||
                    !string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ClientFailure("unsafePath");
                }
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(30));
                await parent.WaitForExitAsync(timeout.Token);
            }
            catch (ArgumentException)
            {
            }
            Paths.Plain(target);
            if ((await Embedded.Read(target))?.Profile.ProfileId != bundle.Profile.ProfileId)
            {
                throw new ClientFailure("installationConflict");
            }
            // The installed file must be byte-identical to this copy by SHA-256 before it is
            // deleted.
            await using (var left = File.OpenRead(target))
            await using (var right = File.OpenRead(current))
            {
                var first = await SHA256.HashDataAsync(left);
                var second = await SHA256.HashDataAsync(right);
                if (!CryptographicOperations.FixedTimeEquals(first, second))
                {
                    throw new ClientFailure("installationConflict");
                }
            }
            File.Delete(target);
            // OwnShortcut compares only the stored path string, so it still matches after the
            // executable is gone.
            foreach (var shortcut in Shortcuts(bundle.Profile))
            {
                if (File.Exists(shortcut) && OwnShortcut(shortcut, target))
                {
                    File.Delete(shortcut);
                }
            }
            // Passing false means an already-missing key raises no error.
            Registry.CurrentUser.DeleteSubKey(Key(bundle.Profile), false);
        }
    }
}
