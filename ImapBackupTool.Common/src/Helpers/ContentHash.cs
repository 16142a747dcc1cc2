using System.Security.Cryptography;

namespace ImapBackupTool.Common.Helpers;

/// <summary>
/// SHA-256 of the FULL raw .eml bytes, lowercase hex (64 chars).
/// </summary>
public static class ContentHash
{
    public static string Compute(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hashBytes = sha.ComputeHash(bytes);
        var sb = new System.Text.StringBuilder(64);
        foreach (var b in hashBytes)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
