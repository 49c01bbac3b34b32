/*
 * Round-trips a TunnelProfile through JSON and checks the refusals of Parse. Profile builds a
 * complete schema-4 profile. The round-trip test serializes it, parses it back and requires
 * identical JSON, then reads a schema-1 profile that lacks the newer fields. The refusal theory
 * edits one JSON path at a time and expects a specific code.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Torvero.App.Models;
using Xunit;

namespace Torvero.Tests;

/// <summary>The saved tunnel profile: what the client writes, Parse reads back; Validate refuses bad ones.</summary>
public sealed class ClientTunnelProfileTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest in hex.
    /// </summary>
    private static readonly string Hex = new('a', 64);
    private const string Pin = "sha256/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";

    /// <summary>
    /// Schema 4 with exclude routing, one SPKI pin, two IP resolvers, MTU 1400 and IPv6 enabled;
    /// each refusal case breaks exactly one of these.
    /// </summary>
    private static TunnelProfile Profile() => new(
        4, "hk-1", "Hong Kong",
        new ServerProfile("203.0.113.10", 443, "a1.nodes.tunnelhost.example"),
        new TlsProfile(Hex, [Pin], ""),
        new DnsProfile(["223.5.5.5", "1.1.1.1"]),
        new RoutingProfile("exclude", true, ["example.org"], ["10.0.0.0/8"], ["C:\\Apps\\game.exe"]),
        new TunProfile(1400, true))
    {
        ControlPlane = new ControlPlaneProfile("https://localhost:8443", Hex),
        NodeId = "hk-1",
        CredentialRef = "device:d1",
        TransportProtocol = "anytls"
    };

    [Fact]
    public void ParseReadsBackWhatTheClientWrites()
    {
        var json = JsonSerializer.Serialize(Profile());
        var parsed = TunnelProfile.Parse(json);
        // Comparing the serialized forms covers every field, including those not asserted one by
        // one below.
        Assert.Equal(json, JsonSerializer.Serialize(parsed));
        Assert.Equal([Pin], parsed.Tls.Pins);
        Assert.Equal(["C:\\Apps\\game.exe"], parsed.Routing.WindowsBlockedApps);
        Assert.True(parsed.Tun.Ipv6Enabled);
        Assert.Equal("https://localhost:8443", parsed.ControlPlane!.BaseUrl);
        // A profile written before pins, trust certificates and exclusions existed still reads.
        var old = TunnelProfile.Parse("""{"schemaVersion":1,"id":"a","displayName":"A","server":{"address":"203.0.113.10","port":443,"serverName":"a.example"},"tls":{"pinnedPeerCertSha256":"HEX"},"dns":{"resolvers":["1.1.1.1"]},"routing":{"mode":"global"},"tun":{"mtu":1400}}""".Replace("HEX", Hex));
        // The absent fields read as an empty list and an empty string.
        Assert.Empty(old.Tls.Pins);
        Assert.Equal("", old.Tls.TrustCertificate);
        Assert.Empty(old.Routing.ExcludedDomains);
    }

    /// <summary>
    /// For example, MTU 1000 is refused while 1400 passes, a host name is refused as a resolver,
    /// and mode "direct" gets the schema message.
    /// </summary>
    [Theory]
    [InlineData("schemaVersion", "5", "InvalidProfileSchema")]
    [InlineData("tun.mtu", "1000", "InvalidTunMtu")]
    [InlineData("dns.resolvers", "[]", "InvalidDnsResolvers")]
    [InlineData("dns.resolvers", "[\"dns.example\"]", "InvalidDnsResolvers")]
    [InlineData("routing.mode", "\"direct\"", "Exclude routing requires schemaVersion 3")]
    [InlineData("tls.pins", "[\"sha256/short=\"]", "InvalidTlsSpkiPins")]
    [InlineData("tls.pinnedPeerCertSha256", "\"abc\"", "InvalidTlsLeafPin")]
    [InlineData("server.port", "0", "InvalidNodePort")]
    [InlineData("controlPlane.baseUrl", "\"http://localhost:8443\"", "InvalidControlPlaneProfile")]
    [InlineData("transportProtocol", "\"vless\"", "UnsupportedProtocol")]
    [InlineData("tls", "null", "InvalidProfileData")]
    public void ValidateRefuses(string path, string value, string code)
    {
        var node = JsonNode.Parse(JsonSerializer.Serialize(Profile()))!;
        var parts = path.Split('.');
        // Walks every segment but the last to reach the parent, then replaces the last; for
        // "tun.mtu" that is node["tun"]["mtu"] = 1000, and "null" stores JSON null.
        var parent = parts[..^1].Aggregate(node, (current, part) => current[part]!);
        parent[parts[^1]] = JsonNode.Parse(value);
        var error = Assert.Throws<InvalidDataException>(() => TunnelProfile.Parse(node.ToJsonString()));
        Assert.Equal(code, error.Message);
    }
}
