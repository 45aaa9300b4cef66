// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist on Linux.
// Referenced by the test project only; the app gets the real one from the Windows desktop runtime. Real encryption: AES-GCM under a
// random 256-bit key kept in a per-user key file (~/.elteren-dpapi-standin.key), so only this user's
// files decrypt; the optional entropy is bound in as associated data, like DPAPI's.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
}

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;
    static readonly object Gate = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        // A wrong key, entropy or a changed byte fails the tag check with CryptographicException, as DPAPI does.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    static byte[] Key()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elteren-dpapi-standin.key");
        lock (Gate)
        {
            if (File.Exists(file)) return File.ReadAllBytes(file);
            var key = RandomNumberGenerator.GetBytes(32);
            try
            {
                // CreateNew: when another process made the key first, that one is kept and read back.
                using var fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write);
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                fs.Write(key);
                return key;
            }
            catch (IOException) when (File.Exists(file)) { Thread.Sleep(50); return File.ReadAllBytes(file); }
        }
    }
}
