/*
 * Represents a tunnel connection profile read from JSON and checks it against rules that depend on
 * its schema version. Parse deserializes the text and then calls Validate. Validate throws
 * InvalidDataException with a short code at the first rule that fails. The protocol and node-CA
 * rules read EffectiveTransportProtocol and UsesNodeCA. Host, domain and CIDR strings are checked
 * by private helpers. ShadowTLS is excluded from JSON, so it can only be non-null when code sets
 * it through an initializer or a with-expression.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Net;

namespace Torvero.App.Models;

public sealed record TunnelProfile(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("server")] ServerProfile Server,
    [property: JsonPropertyName("tls")] TlsProfile Tls,
    [property: JsonPropertyName("dns")] DnsProfile Dns,
    [property: JsonPropertyName("routing")] RoutingProfile Routing,
    [property: JsonPropertyName("tun")] TunProfile Tun)
{
    [JsonPropertyName("controlPlane")] public ControlPlaneProfile? ControlPlane { get; init; }
    [JsonPropertyName("nodeId")] public string? NodeId { get; init; }
    [JsonPropertyName("credentialRef")] public string? CredentialRef { get; init; }
    [JsonPropertyName("transportProtocol")] public string? TransportProtocol { get; init; }
    /// <summary>
    /// Because of JsonIgnore, Parse always leaves this null, and the ShadowTLS block in Validate is
    /// skipped for parsed profiles.
    /// </summary>
    [JsonIgnore] public ShadowTLSProfile? ShadowTLS { get; init; }

    public static TunnelProfile Parse(string json)
    {
        // A JSON literal null deserializes to null and is turned into InvalidProfileData here;
        // malformed JSON surfaces as the serializer's JsonException instead.
        var profile = JsonSerializer.Deserialize<TunnelProfile>(json) ?? throw new InvalidDataException("InvalidProfileData");
        profile.Validate();
        return profile;
    }

    public void Validate()
    {
        // These null checks come first so that the later rules can dereference Server, Tls, Dns,
        // Routing and Tun without a NullReferenceException.
        if (Server == null || Tls == null || Dns?.Resolvers == null || Routing == null || Tun == null || Tls.PinnedPeerCertSha256 == null)
            throw new InvalidDataException("InvalidProfileData");
        if (SchemaVersion is < 1 or > 4) throw new InvalidDataException("InvalidProfileSchema");
        if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(DisplayName))
            throw new InvalidDataException("InvalidProfileIdentity");
        if (!IsHost(Server.Address))
            throw new InvalidDataException("InvalidNodeAddress");
        if (!IsHost(Server.ServerName))
            throw new InvalidDataException("InvalidNodeServerName");
        if (Server.Port is < 1 or > 65535)
            throw new InvalidDataException("InvalidNodePort");
        // Colons are stripped before matching, so both "AB:CD:…" and plain 64-hex-digit forms of a
        // SHA-256 hash pass; the ss protocol skips this pin entirely.
        if (EffectiveTransportProtocol != "ss" && !Regex.IsMatch(Tls.PinnedPeerCertSha256.Replace(":", ""), "^[0-9a-fA-F]{64}$"))
            throw new InvalidDataException("InvalidTlsLeafPin");
        // Each SPKI pin must be "sha256/" followed by 44 base64 characters ending in "=", which is
        // the base64 length of a 32-byte hash.
        if (Tls.Pins.Any(value => value == null || !Regex.IsMatch(value, "^sha256/[A-Za-z0-9+/]{43}=$")))
            throw new InvalidDataException("InvalidTlsSpkiPins");
        if (Dns.Resolvers.Count == 0 || Dns.Resolvers.Any(value => !IPAddress.TryParse(value, out _)))
            throw new InvalidDataException("InvalidDnsResolvers");
        // The same message is thrown for any mode other than "global" or "exclude", not only for
        // exclude below schema 3.
        if (Routing.Mode is not ("global" or "exclude") || (Routing.Mode == "exclude" && SchemaVersion < 3))
            throw new InvalidDataException("Exclude routing requires schemaVersion 3");
        if (SchemaVersion < 3 && (Routing.ExcludedDomains.Count > 0 || Routing.ExcludedCidrs.Count > 0 || Routing.WindowsBlockedApps.Count > 0))
            throw new InvalidDataException("Routing exclusions require schemaVersion 3");
        if (Routing.ExcludedDomains.Any(value => value == null || !IsDomain(value)))
            throw new InvalidDataException("Excluded domains must be normalized host names");
        if (Routing.ExcludedCidrs.Any(value => value == null || !IsCidr(value)))
            throw new InvalidDataException("Excluded CIDRs are invalid");
        if (Routing.WindowsBlockedApps.Any(string.IsNullOrWhiteSpace))
            throw new InvalidDataException("Blocked applications are invalid");
        // The accepted range is 1280 to 9000 inclusive, so 1500 passes and 1200 is rejected.
        if (Tun.Mtu is < 1280 or > 9_000)
            throw new InvalidDataException("InvalidTunMtu");
        // From schema 2 on, a control plane is required: an absolute https URL, a hex leaf pin in
        // the same format as the TLS pin, and non-blank NodeId and CredentialRef.
        if (SchemaVersion >= 2 && (ControlPlane == null || !Uri.TryCreate(ControlPlane.BaseUrl, UriKind.Absolute, out var controlPlaneUri) || controlPlaneUri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(ControlPlane.PinnedPeerCertSha256) || !Regex.IsMatch(ControlPlane.PinnedPeerCertSha256.Replace(":", ""), "^[0-9a-fA-F]{64}$") || string.IsNullOrWhiteSpace(NodeId) || string.IsNullOrWhiteSpace(CredentialRef)))
            throw new InvalidDataException("InvalidControlPlaneProfile");
        // Before schema 4 the field must be blank, so those profiles always resolve to "trojan".
        if (SchemaVersion < 4 && !string.IsNullOrWhiteSpace(TransportProtocol))
        {
            throw new InvalidDataException("InvalidProfileProtocol");
        }
        if (EffectiveTransportProtocol is not ("trojan" or "anytls" or "ss"))
        {
            throw new InvalidDataException("UnsupportedProtocol");
        }
        // For ss, the TLS pin and TrustCertificate must be exactly empty strings, so a null
        // TrustCertificate is rejected. The server name must not be an IP address, and the address
        // must be an IP or end with the fixed node-host suffix.
        if (EffectiveTransportProtocol == "ss" && (SchemaVersion != 4 || Tls.PinnedPeerCertSha256 != "" || Tls.Pins.Count != 0 || Tls.TrustCertificate != "" || IPAddress.TryParse(Server.ServerName, out _) || (!IPAddress.TryParse(Server.Address, out _) && !Server.Address.EndsWith(".nodes.tunnelhost.example", StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException("InvalidProfileProtocol");
        }
        if (UsesNodeCA && (EffectiveTransportProtocol != "anytls" || string.IsNullOrWhiteSpace(Tls.TrustCertificate)))
        {
            throw new InvalidDataException("AnyTLSShadowTLSUnavailable");
        }
        // The ShadowTLS port must also be 1024–65535 and the credential 32–4096 UTF-8 bytes, and a
        // TrustCertificate is allowed only for node-CA hosts.
        if (ShadowTLS != null)
        {
            // ShadowTLS must use a different port and a different name from the server. For anytls
            // it needs one or two SPKI pins; for ss, its name must not be a subdomain of the server
            // name either.
            if ((EffectiveTransportProtocol is not ("anytls" or "ss")) || (EffectiveTransportProtocol == "anytls" && Tls.Pins.Count is < 1 or > 2) || (!UsesNodeCA && !string.IsNullOrWhiteSpace(Tls.TrustCertificate)) || ShadowTLS.Port is < 1024 or > 65535 || ShadowTLS.Port == Server.Port || !IsHost(ShadowTLS.ServerName) || IPAddress.TryParse(ShadowTLS.ServerName, out _) || ShadowTLS.ServerName.Equals(Server.ServerName, StringComparison.OrdinalIgnoreCase) || (EffectiveTransportProtocol == "ss" && ShadowTLS.ServerName.EndsWith("." + Server.ServerName, StringComparison.OrdinalIgnoreCase)) || string.IsNullOrWhiteSpace(ShadowTLS.Credential) || System.Text.Encoding.UTF8.GetByteCount(ShadowTLS.Credential) is < 32 or > 4096)
            {
                throw new InvalidDataException("AnyTLSShadowTLSUnavailable");
            }
        }
    }

    /// <summary>
    /// For example, " AnyTLS " becomes "anytls", and a null or blank value becomes "trojan".
    /// </summary>
    [JsonIgnore] public string EffectiveTransportProtocol => string.IsNullOrWhiteSpace(TransportProtocol) ? "trojan" : TransportProtocol.Trim().ToLowerInvariant();
    [JsonIgnore] internal bool UsesNodeCA => MihomoDelay.IsNodeCAHost(Server.ServerName);

    /// <summary>
    /// Accepts an IP literal or a DNS name of at most 253 characters with no surrounding
    /// whitespace. Each label is 1–63 letters, digits or hyphens and does not start or end with a
    /// hyphen. A trailing dot yields an empty label and is rejected.
    /// </summary>
    private static bool IsHost(string value) =>
        !string.IsNullOrWhiteSpace(value) &&
        value == value.Trim() &&
        (IPAddress.TryParse(value, out _) ||
        (value.Length <= 253 &&
        Uri.CheckHostName(value) == UriHostNameType.Dns &&
        value.Split('.').All(label => Regex.IsMatch(label, "^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?$"))));

    /// <summary>
    /// Looser than IsHost because it has no per-label check. Leading dots and one "*." are removed
    /// first, so "*.example.org" is judged as "example.org", while IP literals are rejected.
    /// </summary>
    private static bool IsDomain(string value)
    {
        value = value.Trim().TrimStart('.');
        if (value.StartsWith("*.", StringComparison.Ordinal)) value = value[2..];
        return Uri.CheckHostName(value) == UriHostNameType.Dns && !IPAddress.TryParse(value, out _);
    }

    private static bool IsCidr(string value)
    {
        var parts = value.Split('/', StringSplitOptions.TrimEntries);
        return parts.Length == 2 && IPAddress.TryParse(parts[0], out var address) && int.TryParse(parts[1], out var prefix) && prefix >= 0 && prefix <= (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 32 : 128);
    }
}

/// <summary>
/// Has no JSON name attributes and is never read by Parse, since TunnelProfile.ShadowTLS is ignored
/// by the serializer.
/// </summary>
public sealed record ShadowTLSProfile(int Port, string ServerName, string Credential);
public sealed record ServerProfile(
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("serverName")] string ServerName);
