/*
 * Installs a mod folder into the first root through a journaled sequence, so that a crash or
 * failure can be rolled back or finished on the next run. Install stages the mod's files by
 * extracting or copying them, checks the staged hash and saves the journal. It then moves every
 * same-named folder found in any root into a backup and marks the journal "activating". Next it
 * moves the stage into place, rehashes the result and marks the journal "committed". Recover reads
 * any journal and, unless it is committed, puts the new copy back in the stage and restores the
 * backups in reverse order. It then sets aside any leftover stage as Failed and deletes the
 * journal; AssertIdle is called before each mutation.
 */
namespace TALRILIX.ClientCore;

public sealed class Placement
{
    private string[] Roots;
    private string JournalFile;
    private Hashes Hashes;
    private Action AssertIdle;
    /// <summary>
    /// Folder name of the older backup location, placed next to each root by LegacyBackupDirectory.
    /// </summary>
    private const string LegacyBackupName = "Mods_Disabled_By_7TALRILIX_Launcher";

    /// <summary>
    /// One pre-existing folder that Locations found: the index into Roots and the name with its
    /// on-disk casing.
    /// </summary>
    public sealed class Old
    {
        public int Root { get; set; }
        public string Folder { get; set; } = "";
    }

    /// <summary>
    /// Persisted install record; State moves prepared, then activating, then committed, and Layout
    /// selects the stage and backup paths that Recover rebuilds.
    /// </summary>
    public sealed class Journal
    {
        public string Id { get; set; } = "";
        public string Folder { get; set; } = "";
        public string State { get; set; } = "prepared";
        public string Hash { get; set; } = "";
        public string[] Roots { get; set; } = [];
        public List<Old> Old { get; set; } = [];
        public int Layout { get; set; }
    }

    /// <summary>
    /// Roots[0] is the install root; the other roots are only searched for same-named folders to
    /// back up.
    /// </summary>
    public Placement(string[] roots, string journalFile, Hashes hashes, Action assertIdle)
    {
        Roots = roots;
        JournalFile = journalFile;
        Hashes = hashes;
        AssertIdle = assertIdle;
    }

    /// <summary>
    /// Tries the move up to five times: attempts 0 to 3 wait 200, 400, 600 and 800 ms after an
    /// IOException or UnauthorizedAccessException, and the fifth failure propagates.
    /// </summary>
    public static async Task Move(string from, string to)
    {
        Paths.Plain(from);
        Paths.Plain(to);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        for (var attempt = 0; ; attempt++)
        {
            try { Directory.Move(from, to); return; }
            catch (IOException) when (attempt < 4) { await Task.Delay((attempt + 1) * 200); }
            catch (UnauthorizedAccessException) when (attempt < 4) { await Task.Delay((attempt + 1) * 200); }
        }
    }

    /// <summary>
    /// Matches entry names case-insensitively and records the on-disk casing; roots that do not
    /// exist are skipped, while a matching file or a Builtin path fails the whole call instead of
    /// being skipped.
    /// </summary>
    public List<Old> Locations(string folder)
    {
        if (!Paths.Folder(folder)) throw new ClientFailure("unsafePath");
        List<Old> found = [];
        for (var i = 0; i < Roots.Length; i++)
        {
            Paths.Plain(Roots[i]);
            if (!Directory.Exists(Roots[i])) continue;
            foreach (var path in Directory.EnumerateFileSystemEntries(Roots[i])
                .Where(p => Path.GetFileName(p).Equals(folder, StringComparison.OrdinalIgnoreCase)))
            {
                Paths.Plain(path);
                if (!Directory.Exists(path) || Paths.Builtin(path)) throw new ClientFailure("unsafePath");
                found.Add(new Old { Root = i, Folder = Path.GetFileName(path) });
            }
        }
        return found;
    }

    private string LegacyBackupDirectory(int index) =>
        Path.Combine(Path.GetDirectoryName(Roots[index])!, LegacyBackupName);

    /// <summary>
    /// Index 0 gets a sibling of the mods folder's parent named with a " - 7TALRILIX Mod Backups"
    /// suffix; other roots keep the legacy directory. A result inside the first root is rejected so
    /// backups are never scanned as mods.
    /// </summary>
    public string BackupDirectory(int index)
    {
        // Example: Roots[0] = C:\Game\Mods gives root C:\Game and parent C:\, so index 0 yields
        // C:\Game - 7TALRILIX Mod Backups; a root at a drive top has no parent and throws.
        var root = Path.GetDirectoryName(Roots[0])!;
        var parent = Path.GetDirectoryName(root) ?? throw new ClientFailure("unsafePath");
        var result = index == 0
            ? Path.Combine(parent, Path.GetFileName(root) + " - 7TALRILIX Mod Backups")
            : LegacyBackupDirectory(index);
        Paths.Plain(result);
        // The comparison is against the parent of Roots[0], so any result at or below that folder
        // throws, including a legacy directory for another root that sits inside it.
        if (result.Equals(root, StringComparison.OrdinalIgnoreCase) ||
            result.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ClientFailure("unsafePath");
        return result;
    }

    /// <summary>
    /// Yields the current backup directory even if it is missing; for index 0 it also yields
    /// Imported-&lt;guid&gt; subfolders that PrepareBackups creates, and it runs lazily, so its
    /// exceptions surface during enumeration.
    /// </summary>
    private IEnumerable<string> BackupStores(int index)
    {
        var current = BackupDirectory(index);
        yield return current;
        if (index != 0 || !Directory.Exists(current)) yield break;
        foreach (var store in Directory.EnumerateDirectories(current, "Imported-*"))
            if (Guid.TryParseExact(Path.GetFileName(store)["Imported-".Length..], "D", out _))
            {
                Paths.Plain(store);
                yield return store;
            }
    }

    /// <summary>
    /// Scans each existing store from BackupStores for Personal-* directories, so batches left in
    /// imported stores are also returned.
    /// </summary>
    public IEnumerable<string> PersonalBatches(int index)
    {
        foreach (var store in BackupStores(index))
            if (Directory.Exists(store))
                foreach (var batch in Directory.EnumerateDirectories(store, "Personal-*"))
                {
                    Paths.Plain(batch);
                    yield return batch;
                }
    }

    public async Task PrepareBackups()
    {
        // Resolving a pending journal first means any layout-0 backups are restored from their
        // legacy paths before that directory is moved.
        await Recover();
        AssertIdle();
        var legacy = LegacyBackupDirectory(0);
        var current = BackupDirectory(0);
        Paths.Plain(legacy);
        if (!Path.Exists(legacy)) return;
        // Fails if the legacy path is a file or if the current path exists as a file; otherwise
        // the legacy folder either becomes the current directory or is nested as Imported-<new
        // guid>, which BackupStores later finds.
        if (!Directory.Exists(legacy) || Path.Exists(current) && !Directory.Exists(current))
            throw new ClientFailure("unsafePath");
        await Move(legacy, Directory.Exists(current)
            ? Path.Combine(current, "Imported-" + Guid.NewGuid())
            : current);
    }

    // Layout 1 keeps backups in the current backup directory. Layout 0 is
    // a recovery-only journal from the earlier backup layout.
    private string Backup(Journal j, Old o)
    {
        // Paths have the form Placement-<id>/<root index>/<folder>; the index keeps same-named
        // folders from different roots apart.
        string[] tail = ["Placement-" + j.Id, o.Root.ToString(), o.Folder];
        string Under(string root) => Path.Combine([root, .. tail]);
        if (j.Layout == 1) return Under(BackupDirectory(o.Root));
        var legacy = Under(LegacyBackupDirectory(o.Root));
        if (o.Root != 0) return legacy;
        // The backup may already have been imported into a backup store.
        // Use that store if it exists; otherwise the original subfolder.
        // Never let two names represent the same safety copy.
        var existing = BackupStores(0).Select(Under).Prepend(legacy)
            .Where(Path.Exists).ToArray();
        if (existing.Length > 1) throw new ClientFailure("recoveryFailed");
        // When no copy exists, the legacy path is returned and Recover skips it because nothing is
        // there.
        return existing.SingleOrDefault() ?? legacy;
    }

    /// <summary>
    /// Layout 1 stages inside the backup directory; layout 0 used a hidden-style folder beside
    /// Roots[0].
    /// </summary>
    private string Stage(Journal j) => j.Layout == 1
        ? Path.Combine(BackupDirectory(0), "Stage-" + j.Id)
        : Path.Combine(Path.GetDirectoryName(Roots[0])!, ".7d2d-client-staging-" + j.Id);

    /// <summary>
    /// Quarantine path under the current backup directory, so a rejected copy is kept rather than
    /// deleted.
    /// </summary>
    private string Failed(Journal j) => Path.Combine(BackupDirectory(0), "Failed-" + j.Id, j.Folder);

    public async Task Recover()
    {
        if (!File.Exists(JournalFile)) return;
        AssertIdle();
        Paths.Plain(JournalFile);
        // Journals over 64 KiB are refused before parsing.
        if (new FileInfo(JournalFile).Length > 65_536) throw new ClientFailure("recoveryFailed");
        var j = Json.Read<Journal>(await File.ReadAllTextAsync(JournalFile));
        // Checks that the journal matches these exact roots in order and holds at most 8 old
        // entries, each naming the same folder case-insensitively, so recovery never moves paths
        // the journal could not have produced.
        if (!Guid.TryParseExact(j.Id, "D", out _) || !Paths.Folder(j.Folder) || Paths.Harmony(j.Folder) ||
            !Paths.Hash(j.Hash) || j.State is not ("prepared" or "activating" or "committed") ||
            j.Layout is < 0 or > 1 || !j.Roots.AsSpan().SequenceEqual(Roots) ||
            j.Old.Count > 8 || j.Old.Any(o => o.Root < 0 || o.Root >= Roots.Length ||
                !Paths.Folder(o.Folder) || !o.Folder.Equals(j.Folder, StringComparison.OrdinalIgnoreCase)))
            throw new ClientFailure("recoveryFailed");
        foreach (var r in Roots) Paths.Plain(r);
        var stage = Stage(j);
        var destination = Path.Combine(Roots[0], j.Folder);
        if (j.State != "committed")
        {
            // An activating journal with no stage but a destination means the stage move
            // completed; the destination must hash to the journal's hash before being moved back,
            // so an unknown folder is never taken.
            if (j.State == "activating" && !Directory.Exists(stage) && Directory.Exists(destination))
            {
                if (Paths.Builtin(destination) || await Hashes.DirectoryHash(destination, requireSource: true) != j.Hash)
                    throw new ClientFailure("recoveryFailed");
                await Move(destination, stage);
            }
            // Restores in reverse order of backup, and ToArray resolves every backup path before
            // any folder is moved.
            foreach (var (backup, target) in Enumerable.Reverse(j.Old).Select(old =>
                (Backup(j, old), Path.Combine(Roots[old.Root], old.Folder))).ToArray())
            {
                Paths.Plain(backup);
                Paths.Plain(target);
                // A missing backup means that folder was never moved, so there is nothing to
                // restore.
                if (!Path.Exists(backup)) continue;
                // Restoring never overwrites: a backup that is a file or an occupied target stops
                // recovery.
                if (!Directory.Exists(backup) || Path.Exists(target))
                    throw new ClientFailure("recoveryFailed");
                await Move(backup, target);
            }
        }
        // In the committed case the stage is normally gone; any stage still present is set aside
        // under Failed.
        if (Directory.Exists(stage)) await Move(stage, Failed(j));
        // Deleting the journal last means a crash anywhere earlier repeats recovery on the next
        // run.
        File.Delete(JournalFile);
    }

    // With an existing source, copies its files instead of extracting
    // the archive.
    public async Task Install(Mod mod, string archive, string? existing = null)
    {
        await Recover();
        AssertIdle();
        Journal j = new()
        {
            Id = Guid.NewGuid().ToString(),
            Folder = mod.Folder,
            Hash = mod.Sha256,
            Roots = Roots,
            Old = Locations(mod.Folder),
            Layout = 1
        };
        var stage = Stage(j);
        var destination = Path.Combine(Roots[0], mod.Folder);
        Paths.Plain(stage);
        // The stage exists before the journal does; if staging fails, the catch block finds no
        // journal and moves only the stage to Failed.
        Directory.CreateDirectory(stage);
        try
        {
            if (existing is null)
                await Extract(archive, stage, mod);
            else
            {
                Paths.Plain(existing);
                // Copy explicit files only.
                foreach (var source in Paths.Files(existing))
                {
                    // The relative path is converted to forward slashes before Paths.Inside;
                    // File.Copy does not overwrite, so a repeated target throws.
                    var target = Paths.Inside(stage, Path.GetRelativePath(existing, source).Replace('\\', '/'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(source, target);
                }
            }
            // The hash check runs before the journal is saved, so a bad archive never causes live
            // folders to move.
            if (Paths.Builtin(stage) || await Hashes.DirectoryHash(stage, requireSource: true) != mod.Sha256)
                throw new ClientFailure("modIntegrity");
            AssertIdle();
            Directory.CreateDirectory(Roots[0]);
            // The journal must be durable before any mutation; the
            // committed-state update is the later commit point.
            await Json.Save(JournalFile, j);
            // If any backup move fails, the catch block runs Recover, which moves back only the
            // backups that already exist.
            foreach (var old in j.Old)
            {
                AssertIdle();
                await Move(Path.Combine(Roots[old.Root], old.Folder), Backup(j, old));
            }
            // Saving "activating" before the stage move lets Recover know the destination may
            // already hold the new copy.
            j.State = "activating";
            await Json.Save(JournalFile, j);
            AssertIdle();
            await Move(stage, destination);
            // Rehashing after the move catches changes made in place; the changed copy goes back to
            // the stage, so rolling back through the journal sets it aside and restores the old copies.
            if (await Hashes.DirectoryHash(destination, requireSource: true) != mod.Sha256)
            {
                await Move(destination, stage);
                throw new ClientFailure("modIntegrity");
            }
            j.State = "committed";
            await Json.Save(JournalFile, j);
            // With a committed journal, Recover only sets aside leftovers and deletes the journal;
            // the backups stay under Placement-<id>.
            await Recover();
        }
        catch
        {
            // With a journal, Recover rolls back; without one, no live folder has moved, so only
            // the stage is set aside.
            if (File.Exists(JournalFile)) await Recover();
            else if (Directory.Exists(stage)) await Move(stage, Failed(j));
            throw;
        }
    }

    /// <summary>
    /// Checks every entry in a first pass without writing anything, then extracts in a second pass.
    /// </summary>
    public static async Task Extract(string archive, string destination, Mod mod)
    {
        Paths.Plain(archive);
        Paths.Plain(destination);
        using var zip = System.IO.Compression.ZipFile.OpenRead(archive);
        // Archives with more than 20,000 entries are refused.
        if (zip.Entries.Count > 20_000) throw new ClientFailure("archiveInvalid");
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        long total = 0, files = 0;
        foreach (var entry in zip.Entries)
        {
            // The trailing slash is trimmed and the set ignores case, so "a/" and "A" count as
            // duplicates.
            var name = entry.FullName.TrimEnd('/');
            // Rejects the Unix file-type bits for symbolic links and block devices and the Windows
            // reparse-point attribute.
            var mode = entry.ExternalAttributes >> 16;
            if (!names.Add(name) || (mode & 0xF000) is 0xA000 or 0x6000 || (entry.ExternalAttributes & 0x0400) != 0)
                throw new ClientFailure("archiveInvalid");
            // Called only for its effect here; the returned path is not used until the second
            // pass.
            Paths.Inside(destination, name);
            // An overflowing sum throws OverflowException rather than wrapping.
            checked { total += entry.Length; }
            // Declared sizes may not exceed 16 GiB or the mod's expected byte count.
            if (total > 17_179_869_184 || total > mod.Bytes) throw new ClientFailure("archiveInvalid");
            if (!entry.FullName.EndsWith('/')) files++;
        }
        // Size or file-count mismatches also report diskFull; the free space must cover the total
        // plus 128 MiB, so 1 GiB of content needs 1.125 GiB free.
        if (total != mod.Bytes || files != mod.Files || new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace <
            total + 134_217_728) throw new ClientFailure("diskFull");
        foreach (var entry in zip.Entries)
        {
            var target = Paths.Inside(destination, entry.FullName.TrimEnd('/'));
            if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(target);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using var input = entry.Open();
                // CreateNew fails if the file already exists, so no entry overwrites another.
                await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[131072];
                long written = 0;
                int n;
                while ((n = await input.ReadAsync(buffer)) > 0)
                {
                    written += n;
                    // Stops as soon as an entry streams more bytes than its declared length,
                    // before the excess is written.
                    if (written > entry.Length) throw new ClientFailure("archiveInvalid");
                    await output.WriteAsync(buffer.AsMemory(0, n));
                }
                // A short stream is rejected too, so each file matches its declared length
                // exactly.
                if (written != entry.Length) throw new ClientFailure("archiveInvalid");
            }
        }
    }
}
