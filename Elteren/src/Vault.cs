/*
 * Seals text with DPAPI for the current user and marks it with the ENC: prefix, so reads can tell
 * sealed values from older plain ones. Unsealing returns null instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace Elteren;

/// <summary>
/// 本机保险箱：Windows DPAPI（当前用户）。加密过的只有同一台机器上同一个 Windows 账号解得开。
/// 文本存成 "ENC:" + base64；没有这个前缀的是老版本存的明文，原样读回。
/// </summary>
public static class Vault
{
    const string Prefix = "ENC:";

    public static bool IsEncrypted(string? s) => s != null && s.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>系统加密不可用时抛异常，由调用方决定要不要退回明文。</summary>
    public static string ProtectText(string plain) => Prefix + Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(plain)));

    /// <summary>明文原样返回；在当前账号下解不开就是 null。</summary>
    public static string? UnprotectText(string stored)
    {
        if (!IsEncrypted(stored)) return stored;
        // Bad base64 and failed decryption both land in the catch, so a corrupt or foreign value
        // reads as null.
        try { return Unprotect(Convert.FromBase64String(stored[Prefix.Length..])); }
        catch { return null; }
    }

    /// <summary>
    /// No entropy is passed, so anything sealed here opens with the matching call under the same
    /// user.
    /// </summary>
    public static byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);

    /// <summary>解出来按 UTF-8 读成文本；解不开就是 null。</summary>
    public static string? Unprotect(byte[] cipher)
    {
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser)); }
        catch { return null; }
    }
}
