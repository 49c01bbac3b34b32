/*
 * Checks new passwords against length, size and confirmation rules, and pulls an 8-character hex
 * referral code out of one of two invite link forms. The first form uses the internal scheme with
 * host "invite" and a single code query pair. The second form is an https link of the shape
 * /r/<code> on the same host and port as a bare https invite base. Both forms return the code only
 * after Normalize accepts it.
 */
using System.Text;
namespace Torvero.App.Services;
public static class PasswordPolicy
{
    public static bool IsValidNewPassword(string password, string confirmation)
    {
        // EnumerateRunes counts Unicode scalar values, so a surrogate-pair emoji counts as one
        // character; the 256-byte UTF-8 cap still allows 64 four-byte characters exactly.
        var characters = password.EnumerateRunes().Count();
        return characters is >= 8 and <= 64 && Encoding.UTF8.GetByteCount(password) <= 256
            && password == confirmation;
    }
}
public static class ReferralActivation
{
    private const string InternalScheme = "tata-anytls";
    public static string? Parse(string? raw, Uri? inviteBase)
    {
        if (!Uri.TryCreate(raw?.Trim(), UriKind.Absolute, out var value)) return null;
        if (value.Scheme.Equals(InternalScheme, StringComparison.OrdinalIgnoreCase))
        {
            // An internal link is rejected if it carries user info, a fragment, or any path other
            // than empty or "/", so only the query can hold the code.
            if (!value.Host.Equals("invite", StringComparison.OrdinalIgnoreCase) || value.UserInfo.Length > 0
                || value.Fragment.Length > 0 || value.AbsolutePath.Length > 0 && value.AbsolutePath != "/") return null;
            return Normalize(ParseQueryValue(value.Query, "code"));
        }
        // The base must be bare https (no user info, query, fragment or path), and the link must
        // match its host and port with no user info, query or fragment.
        var valid = inviteBase is not null
            && inviteBase.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(inviteBase.UserInfo) && string.IsNullOrEmpty(inviteBase.Query)
            && string.IsNullOrEmpty(inviteBase.Fragment)
            && (inviteBase.AbsolutePath.Length == 0 || inviteBase.AbsolutePath == "/")
            && value.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && value.Host.Equals(inviteBase.Host, StringComparison.OrdinalIgnoreCase)
            && value.Port == inviteBase.Port && value.UserInfo.Length == 0 && value.Query.Length == 0
            && value.Fragment.Length == 0;
        if (!valid) return null;
        var parts = value.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 2 && parts[0] == "r" ? Normalize(Uri.UnescapeDataString(parts[1])) : null;
    }
    public static string? Normalize(string? raw)
    {
        var code = raw?.Trim().ToUpperInvariant();
        // Accepts only exactly 8 hex digits after trimming and uppercasing, so " ab12cd3f "
        // becomes "AB12CD3F" and a 9-character value gives null.
        return code is { Length: 8 } && code.All(character => character is >= '0' and <= '9' or >= 'A' and <= 'F') ? code : null;
    }
    private static string? ParseQueryValue(string query, string name)
    {
        var pairs = query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        // Exactly one non-empty pair is allowed, so "code=AB12CD34&x=1" is rejected rather than
        // ignoring the extra pair.
        if (pairs.Length != 1) return null;
        var parts = pairs[0].Split('=', 2);
        // The name is compared case-sensitively after unescaping, "+" is read as a space before
        // unescaping, and a bare "code" with no "=" returns null.
        return Uri.UnescapeDataString(parts[0]).Equals(name, StringComparison.Ordinal) && parts.Length == 2
            ? Uri.UnescapeDataString(parts[1].Replace("+", " ")) : null;
    }
}
