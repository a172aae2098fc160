/*
 * Tests Placement, which installs a mod archive into the first of two Mods roots (game/Mods and
 * game/Legacy/Mods). Placement keeps a journal file beside them and backups in a sibling folder
 * named after the game folder plus " - 7TALRILIX Mod Backups". Each test instance gets fresh temp
 * folders. Tests cover a replace that backs up the old copy, refusals that leave disk state alone,
 * and Recover replaying or refusing a leftover "activating" journal.
 */
using TALRILIX.ClientCore;

namespace TALRILIX.Tests;

public class PlacementTests
{
    readonly string game = Support.Temp();
    readonly string archive = Path.Combine(Support.Temp(), "ModA.zip");
    string Mods => Path.Combine(game, "Mods");
    string Journal => Path.Combine(game, "placement.json");

    /// <summary>
    /// A new Placement is made per call, with its own Hashes cache folder and an empty callback, so
    /// no state carries over between steps.
    /// </summary>
    Placement Placement() => new([Mods, Path.Combine(game, "Legacy", "Mods")], Journal, new Hashes(Support.Temp()), () => { });

    /// <summary>
    /// Builds a two-file ModA folder and zips it to the shared archive path. The returned Mod has
    /// counts, size and a hash taken from the folder.
    /// </summary>
    async Task<Mod> ModA()
    {
        var source = Path.Combine(Support.Temp(), "ModA");
        Support.Write(Path.Combine(source, "ModInfo.xml"), "<xml><Name value=\"ModA\"/></xml>");
        Support.Write(Path.Combine(source, "Config", "items.xml"), "<items/>");
        return await Support.Zip(source, archive);
    }

    [Fact]
    public async Task Install_places_the_mod_and_backs_up_the_old_copy()
    {
        var mod = await ModA();
        // The old folder differs from the mod only in letter case. The test expects it to be
        // treated as the same mod and replaced.
        Support.Write(Path.Combine(Mods, "moda", "stale.txt"), "old");

        await Placement().Install(mod, archive);

        Assert.Equal(["ModA"], Directory.GetDirectories(Mods).Select(Path.GetFileName));
        Assert.Equal("<items/>", File.ReadAllText(Path.Combine(Mods, "ModA", "Config", "items.xml")));
        Assert.False(File.Exists(Path.Combine(Mods, "ModA", "stale.txt")));
        // The replaced file must appear exactly once under the backup folder.
        Assert.Single(Directory.GetFiles(game + " - 7TALRILIX Mod Backups", "stale.txt", SearchOption.AllDirectories));
        // A finished install deletes its journal.
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public async Task Install_of_an_archive_that_does_not_match_its_hash_leaves_Mods_untouched()
    {
        var mod = await ModA();
        // Replacing the expected hash with one the archive does not produce makes verification
        // fail before Mods is changed.
        mod.Sha256 = new string('0', 64);
        Support.Write(Path.Combine(Mods, "ModA", "mine.txt"), "mine");

        var failure = await Assert.ThrowsAsync<ClientFailure>(() => Placement().Install(mod, archive));

        Assert.Equal("modIntegrity", failure.Code);
        Assert.Equal(["mine.txt"], Directory.GetFiles(Path.Combine(Mods, "ModA")).Select(Path.GetFileName));
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public async Task Install_refuses_an_archive_whose_sizes_differ_from_the_manifest()
    {
        var mod = await ModA();
        // One more file than the archive holds. The code is diskFull, and the Mods folder is never
        // created, so this check runs before any placement.
        mod.Files++;

        Assert.Equal("diskFull", (await Assert.ThrowsAsync<ClientFailure>(() => Placement().Install(mod, archive))).Code);
        Assert.False(Directory.Exists(Mods));
    }

    [Fact]
    public async Task Recover_replays_an_activating_journal_back_to_the_old_copy()
    {
        var mod = await ModA();
        var id = Guid.NewGuid().ToString();
        // The crash came after the new copy was moved in and before the journal was committed.
        await System.IO.Compression.ZipFile.ExtractToDirectoryAsync(archive, Path.Combine(Mods, "ModA"));
        // Backup layout: Placement-<id>, then the root index (0 for game/Mods), then the folder
        // name.
        Support.Write(Path.Combine(game + " - 7TALRILIX Mod Backups", "Placement-" + id, "0", "ModA", "old.txt"), "old");
        var placement = Placement();
        // The journal's Hash matches the extracted copy, so Recover accepts it as the copy it
        // placed. Old lists the backup to restore into root 0.
        await Json.Save(Journal, new Placement.Journal { Id = id, Folder = "ModA", State = "activating", Hash = mod.Sha256, Roots = [Mods, Path.Combine(game, "Legacy", "Mods")], Old = [new() { Root = 0, Folder = "ModA" }], Layout = 1 });

        await placement.Recover();

        // Only the backed-up file is left in Mods/ModA after replay.
        Assert.Equal(["old.txt"], Directory.GetFiles(Path.Combine(Mods, "ModA")).Select(Path.GetFileName));
        // The rolled-back new copy is moved to Failed-<id> rather than deleted.
        Assert.True(File.Exists(Path.Combine(game + " - 7TALRILIX Mod Backups", "Failed-" + id, "ModA", "ModInfo.xml")));
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public async Task Recover_refuses_a_journal_whose_new_copy_was_changed()
    {
        var id = Guid.NewGuid().ToString();
        Support.Write(Path.Combine(Mods, "ModA", "user.txt"), "user's own");
        // The journal's hash does not match the folder's content, which here is a user's own file.
        await Json.Save(Journal, new Placement.Journal { Id = id, Folder = "ModA", State = "activating", Hash = new string('a', 64), Roots = [Mods, Path.Combine(game, "Legacy", "Mods")], Layout = 1 });

        // Recover throws recoveryFailed and leaves the user's file in place.
        Assert.Equal("recoveryFailed", (await Assert.ThrowsAsync<ClientFailure>(() => Placement().Recover())).Code);
        Assert.True(File.Exists(Path.Combine(Mods, "ModA", "user.txt")));
    }
}
