/*
 * Keeps one profile's Preferences in settings.json under a per-profile folder: it loads the file
 * with size limits and saves it one write at a time. The password is stored encrypted with
 * ProtectedData for the current user, using profile-specific entropy. TakeResume hands out a
 * stored resume intent at most once.
 */
using System.Security.Cryptography;

namespace TALRILIX.ClientCore;

// Per-profile launcher settings; the password is protected for the
// current user.
public sealed class SettingsStore
{
    public string Root { get; }
    private string FilePath => Path.Combine(Root, "settings.json");
    private readonly byte[] entropy;
    private readonly SemaphoreSlim writes = new(1);
    public Preferences Value { get; private set; } = new();

    public SettingsStore(string profileId, string? dataRoot = null)
    {
        if (!Paths.Folder(profileId)) throw new ClientFailure("profileInvalid");
        // Without dataRoot, the profile lives under the local application data folder, in
        // Profiles/<profileId>.
        Root = Path.Combine(dataRoot ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "7TALRILIX-Client-Launcher"),
            "Profiles", profileId);
        Paths.Plain(Root);
        // Profile-specific entropy means a cipher copied from another profile fails to decrypt.
        entropy = System.Text.Encoding.UTF8.GetBytes("7TALRILIX.ClientLauncher:" + profileId);
    }

    public async Task Load()
    {
        // A missing file keeps the default Preferences.
        if (!File.Exists(FilePath)) return;
        Paths.Plain(FilePath);
        if (new FileInfo(FilePath).Length > 65_536) throw new ClientFailure("settingsInvalid");
        Value = Json.Read<Preferences>(await File.ReadAllTextAsync(FilePath));
        if (Value.GamePath.Length > 1024 || Value.PasswordCipher.Length > 8192)
            throw new ClientFailure("settingsInvalid");
    }
    /// <summary>
    /// The semaphore serializes concurrent saves only; changes to Value itself are not locked.
    /// </summary>
    public async Task Save() { await writes.WaitAsync(); try { await Json.Save(FilePath, Value); } finally { writes.Release(); } }

    public string Password()
    {
        if (Value.PasswordCipher.Length == 0) return "";
        // Bad Base64 is not caught here, but a decryption failure returns an empty password
        // instead of throwing.
        try { return System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Value.PasswordCipher), entropy, DataProtectionScope.CurrentUser)); }
        catch (CryptographicException) { return ""; }
    }

    public void SetPassword(string value)
    {
        // Limits the password to 256 characters with no CR, LF or NUL; an empty value clears the
        // stored cipher.
        if (value.Length > 256 || value.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ClientFailure("passwordInvalid");
        Value.PasswordCipher = value.Length == 0 ? "" : Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(value), entropy, DataProtectionScope.CurrentUser));
    }

    // Single-use, exact-match and time-limited.
    public ResumeIntent? TakeResume(string nonce, string profileId, string version)
    {
        var resume = Value.Resume;
        // The intent is cleared even when rejected; the cleared state reaches disk only on the
        // next Save.
        Value.Resume = null;
        // The age must fall between 0 and 600,000 ms (ten minutes); a CreatedAt in the future
        // gives a negative age and is rejected.
        var age = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (resume?.CreatedAt ?? 0);
        return resume is null || !Guid.TryParse(nonce, out _) || resume.Nonce != nonce ||
            resume.ProfileId != profileId || resume.Version != version || resume.GamePath != Value.GamePath ||
            age < 0 || age > 600_000 ? null : resume;
    }
}
