/*
 * Builds per-account Credential Manager target names by appending the lowercase hex SHA-256 of the
 * normalized account identity to a fixed prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace Torvero.App.Services;

public static class DeviceCredentialTarget
{
    public const string LegacyTarget = "SellanexAnyTLS/v2/DevicePublicKey";

    /// <summary>
    /// For example, " User@X " normalizes to "user@x", and its UTF-8 SHA-256 gives 64 lowercase hex
    /// chars appended after a slash.
    /// </summary>
    public static string ForAccount(string accountIdentity)
    {
        var normalized = Normalize(accountIdentity);
        if (normalized.Length == 0) throw new ArgumentException("Account identity is required.", nameof(accountIdentity));
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return $"{LegacyTarget}/{Convert.ToHexString(hash).ToLowerInvariant()}";
    }

    /// <summary>
    /// Trims, then lowercases with the invariant culture. A null identity throws here.
    /// </summary>
    public static string Normalize(string accountIdentity) => accountIdentity.Trim().ToLowerInvariant();
}
