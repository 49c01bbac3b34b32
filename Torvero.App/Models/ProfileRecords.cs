using System.Text.Json.Serialization;

namespace Torvero.App.Models;

// The parts of a TunnelProfile, with the camelCase names the client writes to profile.json, so
// TunnelProfile.Parse reads back exactly what PrepareSubscriptionProfileAsync serialized.

/// <summary>
/// A missing or null "pins" reads as no pins, and a missing "trustCertificate" (profiles before
/// node CA) as "".
/// </summary>
public sealed record TlsProfile(
    [property: JsonPropertyName("pinnedPeerCertSha256")] string PinnedPeerCertSha256,
    IReadOnlyList<string>? Pins = null,
    [property: JsonPropertyName("trustCertificate")] string TrustCertificate = "")
{
    [JsonPropertyName("pins")] public IReadOnlyList<string> Pins { get; init; } = Pins ?? [];
}

public sealed record DnsProfile([property: JsonPropertyName("resolvers")] IReadOnlyList<string> Resolvers);

/// <summary>
/// new RoutingProfile("global") is global routing with no exclusions; a missing or null list reads
/// as empty, so Validate can count every list.
/// </summary>
public sealed record RoutingProfile(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("allowLan")] bool AllowLan = false,
    IReadOnlyList<string>? ExcludedDomains = null,
    IReadOnlyList<string>? ExcludedCidrs = null,
    IReadOnlyList<string>? WindowsBlockedApps = null)
{
    [JsonPropertyName("excludedDomains")] public IReadOnlyList<string> ExcludedDomains { get; init; } = ExcludedDomains ?? [];
    [JsonPropertyName("excludedCidrs")] public IReadOnlyList<string> ExcludedCidrs { get; init; } = ExcludedCidrs ?? [];
    [JsonPropertyName("windowsBlockedApps")] public IReadOnlyList<string> WindowsBlockedApps { get; init; } = WindowsBlockedApps ?? [];
}

public sealed record TunProfile(
    [property: JsonPropertyName("mtu")] int Mtu,
    [property: JsonPropertyName("ipv6Enabled")] bool Ipv6Enabled);

public sealed record ControlPlaneProfile(
    [property: JsonPropertyName("baseUrl")] string BaseUrl,
    [property: JsonPropertyName("pinnedPeerCertSha256")] string PinnedPeerCertSha256);
