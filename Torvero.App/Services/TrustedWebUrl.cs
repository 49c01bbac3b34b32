/*
 * Turns a URL string into an absolute Uri that is HTTPS, or HTTP when allowHttp is set, has a host
 * and carries no user info. Relative input is resolved against relativeTo and must keep its
 * scheme, host and port. Every rejection returns null rather than throwing.
 */
namespace Torvero.App.Services;

static class TrustedWebUrl
{
    internal static Uri? Resolve(string? raw, Uri? relativeTo = null, bool allowHttp = false)
    {
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        Uri? url;
        // Paths starting with "/" are checked before Uri.TryCreate, which parses "/x"
        // as an absolute file path on Windows.
        if (value.StartsWith("/", StringComparison.Ordinal) ||
            !Uri.TryCreate(value, UriKind.Absolute, out url))
        {
            if (relativeTo == null || value.StartsWith("//", StringComparison.Ordinal) ||
                !Uri.TryCreate(relativeTo, value, out url))
                return null;
            if (!SameOrigin(relativeTo, url)) return null;
        }
        if (url.Scheme != Uri.UriSchemeHttps && !(allowHttp && url.Scheme == Uri.UriSchemeHttp))
            return null;
        if (string.IsNullOrWhiteSpace(url.Host) || !string.IsNullOrEmpty(url.UserInfo))
            return null;
        return url;
    }

    private static bool SameOrigin(Uri left, Uri right) =>
        string.Equals(left.Scheme, right.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Host, right.Host, StringComparison.OrdinalIgnoreCase) &&
        left.Port == right.Port;
}
