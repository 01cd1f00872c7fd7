using System.Security.Cryptography;
using System.Text;

namespace SqlCompare.App.Services;

/// <summary>
/// Protects stored passwords with DPAPI (per user). Projects saved with a password
/// are therefore only readable by the same Windows user on the same machine.
/// </summary>
public static class CredentialProtector
{
    /// <summary>
    /// This entropy is mixed into every protected value. Changing it makes all previously saved
    /// passwords unreadable, and Unprotect then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SqlCompare.v1");

    public static string? Protect(string? value)
    {
        // Null and empty both map to null, so an empty password is stored as no password.
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipher);
    }

    public static string? Unprotect(string? protectedValue)
    {
        if (string.IsNullOrEmpty(protectedValue))
        {
            return null;
        }
        try
        {
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null; // different user/machine, or corrupted
        }
    }
}
