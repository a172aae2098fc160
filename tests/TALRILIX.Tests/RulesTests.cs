/*
 * Tests the client's rule checks. These are manifest validation and normalising, which network
 * addresses are allowed, folder-name and path safety, and when the hash cache reuses a stored file
 * hash. Every refusal surfaces as a ClientFailure whose Code names the rule.
 */
using TALRILIX.ClientCore;

namespace TALRILIX.Tests;

public class RulesTests
{
    /// <summary>
    /// A valid schema-3 manifest: archive sizes 10 + 20 equal TotalArchiveBytes 30, and the second
    /// mod is a Harmony folder.
    /// </summary>
    static Manifest Manifest() => new()
    {
        Schema = 3, BuiltinModPolicy = "game-owned", PackId = "pack", GameHost = "play.example.net", GamePort = 26900, TotalArchiveBytes = 30,
        Mods = [new() { Folder = "ModA", Archive = "mods/ModA.zip", Sha256 = new string('A', 64), ArchiveSha256 = new string('B', 64), ArchiveBytes = 10 },
                new() { Folder = "0_TFP_Harmony", Archive = "mods/h.zip", Sha256 = new string('c', 64), ArchiveSha256 = new string('d', 64), ArchiveBytes = 20 }]
    };

    [Fact]
    public void Manifest_validation_normalises_a_good_manifest_and_refuses_bad_ones()
    {
        var good = Manifest();
        good.Validate("pack");
        // Under the game-owned policy the Harmony mod is dropped, leaving only ModA.
        Assert.Equal(["ModA"], good.Mods.Select(m => m.Folder));
        // Sha256 is lower-cased, so the 'A' digits come back as 'a'.
        Assert.Equal(new string('a', 64), good.Mods[0].Sha256);

        // Each spoil breaks one rule on a fresh good manifest. In order: an empty policy, a wrong
        // pack id, a total of 10 instead of 30, a folder that clashes with ModA by case, an
        // archive path that climbs out, zero archive bytes, a reserved device name to remove, and
        // a World entry.
        foreach (var spoil in new Action<Manifest>[] {
            m => m.BuiltinModPolicy = "",
            m => m.PackId = "other",
            m => m.TotalArchiveBytes = 10,
            m => m.Mods[1].Folder = "moda",
            m => m.Mods[0].Archive = "mods/../x.zip",
            m => m.Mods[0].ArchiveBytes = 0,
            m => m.RemoveFolders = ["con"],
            m => m.World = new() { Folder = "World", Files = 1, Bytes = 1, Sha256 = new string('a', 64), Archive = "worlds/x.zip", ArchiveSha256 = new string('a', 64), ArchiveBytes = 1 } })
        {
            var manifest = Manifest();
            spoil(manifest);
            Assert.Equal("manifestInvalid", Assert.Throws<ClientFailure>(() => manifest.Validate("pack")).Code);
        }
        // Schema 2 is accepted with an empty BuiltinModPolicy, which schema 3 refuses.
        var schema2 = Manifest();
        schema2.Schema = 2; schema2.BuiltinModPolicy = "";
        schema2.Validate("pack");
    }

    [Fact]
    public void Network_accepts_https_and_loopback_http_only()
    {
        Assert.Equal("example.net", Network.Address("https://example.net/a").Host);
        Network.Address("http://127.0.0.1:8080/pack");
        Network.Address("http://localhost/pack");
        // Refused: plain http to a non-loopback host, user info, a fragment, a non-http scheme and
        // a relative address.
        foreach (var bad in new[] { "http://example.net/", "https://user:pw@example.net/", "https://example.net/#x", "ftp://example.net/", "/relative" })
            Assert.Equal("networkUnsafe", Assert.Throws<ClientFailure>(() => Network.Address(bad)).Code);
    }

    [Fact]
    public void Paths_refuse_unsafe_names_and_escapes()
    {
        Assert.True(Paths.Folder("Mod A_1"));
        // Refused: empty, "..", device names with or without an extension, a trailing dot or
        // space, a separator and a colon.
        foreach (var bad in new[] { "", "..", "con", "COM1.txt", "name.", "name ", "a/b", "a:b" }) Assert.False(Paths.Folder(bad));
        // "harmony" matches regardless of case, but a longer name such as "HarmonyX" does not.
        Assert.True(Paths.Harmony("0_TFP_Harmony") && Paths.Harmony("harmony") && !Paths.Harmony("HarmonyX"));

        var root = Support.Temp();
        // Forward-slash segments are joined under the root.
        Assert.Equal(Path.Combine(root, "a", "b.txt"), Paths.Inside(root, "a/b.txt"));
        // Refused: climbing out, backslashes, an absolute path and "." segments.
        foreach (var bad in new[] { "../x", "a\\b", "/etc/passwd", "a/./b" })
            Assert.Equal("unsafePath", Assert.Throws<ClientFailure>(() => Paths.Inside(root, bad)).Code);
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Support.Temp());
        // A path through a symbolic link is refused even though its text is relative and clean.
        Assert.Equal("unsafePath", Assert.Throws<ClientFailure>(() => Paths.Inside(root, "link/x")).Code);
    }

    [Fact]
    public async Task Hashes_reuse_a_flushed_hash_until_the_file_changes_or_the_source_is_required()
    {
        var data = Support.Temp();
        var folder = Support.Temp();
        var file = Support.Write(Path.Combine(folder, "a.txt"), "one");
        // first is the directory hash while the file holds "one".
        var first = await new Hashes(data).DirectoryHash(folder);
        var hashes = new Hashes(data);
        // Hashing the file stores its entry, and Flush writes the cache into the data folder.
        await hashes.FileHash(file);
        await hashes.Flush();

        var time = File.GetLastWriteTimeUtc(file);
        // "two" has the same length as "one", and the old write time is restored, so the file
        // looks unchanged to the cache.
        File.WriteAllText(file, "two");
        File.SetLastWriteTimeUtc(file, time);
        var reloaded = new Hashes(data);
        // A new Hashes instance reads the flushed entry and returns the stale hash.
        Assert.Equal(first, await reloaded.DirectoryHash(folder));
        // Passing true forces the file to be read, so the new content shows.
        Assert.NotEqual(first, await reloaded.DirectoryHash(folder, true));
        reloaded.Clear();
        File.WriteAllText(file, "one");
        // After Clear and restoring "one", the hash is again the original.
        Assert.Equal(first, await reloaded.DirectoryHash(folder));
    }
}
