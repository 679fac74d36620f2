/*
 * Encrypts and decrypts text secrets with Windows DPAPI in the current user's scope, mixes in a
 * fixed entropy, and stores the ciphertext as Base64. Empty input gives empty output in both
 * directions, so an unset secret round-trips without calling DPAPI.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using CashMigrator.Application.Abstractions;

namespace CashMigrator.Application.Configuration;

[SupportedOSPlatform("windows")]
public sealed class DpapiSecretProtector : ISecretProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CashMigrator.v1");

    public string Protect(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(plainText);
        // With CurrentUser scope, only the same Windows account can decrypt. Unprotect throws if
        // it runs under another account or with different entropy.
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    public string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText))
        {
            return string.Empty;
        }

        // Text that is not valid Base64 makes this line throw before DPAPI is reached.
        var bytes = Convert.FromBase64String(protectedText);
        var plain = ProtectedData.Unprotect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }
}
