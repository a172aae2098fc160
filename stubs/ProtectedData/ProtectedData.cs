// Stand-in for Windows' per-user data protection (DPAPI), which the real package only offers on
// Windows: AES-GCM under a key derived from a random per-user key file and the caller's entropy.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var result = new byte[28 + userData.Length];
        using var aes = new AesGcm(Key(optionalEntropy), 16);
        aes.Encrypt(nonce, userData, result.AsSpan(28), result.AsSpan(12, 16));
        nonce.CopyTo(result, 0);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is damaged.");
        var result = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(optionalEntropy), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), result);
        return result;
    }

    static byte[] Key(byte[]? entropy) => HKDF.DeriveKey(HashAlgorithmName.SHA256, UserKey(), 32, info: entropy ?? []);

    static byte[] UserKey()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(home, "ProtectedData", "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            file.Write(key);
        }
        catch (IOException) when (File.Exists(path)) { return File.ReadAllBytes(path); }
        return key;
    }
}
