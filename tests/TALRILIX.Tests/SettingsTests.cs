/*
 * Tests SettingsStore, which keeps settings per profile id under a data folder. The password is
 * stored only as a cipher that another profile cannot read back. A resume intent can be taken
 * once, and only when it matches and is recent. An oversized settings file is refused.
 */
using TALRILIX.ClientCore;

namespace TALRILIX.Tests;

public class SettingsTests
{
    [Fact]
    public async Task The_password_survives_a_save_and_load_but_not_a_copy_into_another_profile()
    {
        var data = Support.Temp();
        var store = new SettingsStore("first", data);
        store.SetPassword("pa ss");
        await store.Save();

        var loaded = new SettingsStore("first", data);
        await loaded.Load();
        Assert.Equal("pa ss", loaded.Password());
        // The plain password never appears in settings.json.
        Assert.DoesNotContain("pa ss", File.ReadAllText(Path.Combine(loaded.Root, "settings.json")));

        var other = new SettingsStore("second", data);
        // The cipher is copied into another profile. It reads back as empty, so it is bound to the
        // profile that wrote it.
        other.Value.PasswordCipher = loaded.Value.PasswordCipher;
        Assert.Equal("", other.Password());
        // A newline in the password is refused.
        Assert.Equal("passwordInvalid", Assert.Throws<ClientFailure>(() => store.SetPassword("a\nb")).Code);
        store.SetPassword("");
        // Setting an empty password clears the cipher.
        Assert.Equal("", store.Value.PasswordCipher);
    }

    [Fact]
    public void TakeResume_matches_once()
    {
        var store = new SettingsStore("first", Support.Temp());
        var nonce = Guid.NewGuid().ToString("D");
        ResumeIntent Intent() => new() { Nonce = nonce, ProfileId = "first", Version = "2.2.4", CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };

        store.Value.Resume = Intent();
        Assert.NotNull(store.TakeResume(nonce, "first", "2.2.4"));
        // The first take consumes the intent, so a second take finds nothing.
        Assert.Null(store.TakeResume(nonce, "first", "2.2.4"));

        store.Value.Resume = Intent();
        Assert.Null(store.TakeResume(nonce, "first", "2.2.5"));
        // A version mismatch returns null and still clears the intent.
        Assert.Null(store.Value.Resume);

        store.Value.Resume = Intent();
        // An intent created 700,000 ms (about 11.7 minutes) earlier is refused as too old.
        store.Value.Resume.CreatedAt -= 700_000;
        Assert.Null(store.TakeResume(nonce, "first", "2.2.4"));
    }

    [Fact]
    public async Task An_oversized_settings_file_is_refused()
    {
        var store = new SettingsStore("first", Support.Temp());
        // A 2,000-character value pushes the file past the store's size limit before the JSON is
        // used.
        Support.Write(Path.Combine(store.Root, "settings.json"), "{\"gamePath\":\"" + new string('x', 2000) + "\"}");
        Assert.Equal("settingsInvalid", (await Assert.ThrowsAsync<ClientFailure>(store.Load)).Code);
    }
}
