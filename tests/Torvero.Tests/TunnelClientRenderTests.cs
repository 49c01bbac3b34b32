using Microsoft.Extensions.Logging.Abstractions;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.Service;
using Xunit;

namespace Torvero.Tests;

public sealed class TunnelClientRenderTests
{
    /// <summary>
    /// A profile as the client builds it from a bootstrap, validated, rendered and handed to the service's own
    /// Start: every envelope and proxy check passes, so Start fails only at the first step that
    /// needs Windows or the installed core (the core's capability probe for anytls, the route
    /// script otherwise).
    /// </summary>
    [Theory]
    [InlineData("anytls", "edge.example.net", "tun", "exclude")]
    [InlineData("anytls", "a1.ca.nodes.tunnelhost.example", "systemProxy", "global")]
    [InlineData("ss", "edge.example.net", "tun", "global")]
    [InlineData("ss", "edge.example.net", "systemProxy", "exclude")]
    public void RenderedProfilePassesEveryCheckOfTheServiceStart(string protocol, string serverName, string connectionMode, string mode)
    {
        var ss = protocol == "ss";
        var trust = MihomoDelay.IsNodeCAHost(serverName) ? "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----" : "";
        // Built as PrepareSubscriptionProfileAsync builds it: the profile JSON parsed, the
        // bootstrap's ShadowTLS (other port, other name) set, then validated again.
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            schemaVersion = 4, transportProtocol = protocol, id = "node-1", displayName = "Node 1",
            server = new { address = "127.0.0.1", port = 8443, serverName },
            tls = new { pinnedPeerCertSha256 = ss ? "" : new string('a', 64), pins = ss ? [] : new[] { "sha256/" + Convert.ToBase64String(new byte[32]) }, trustCertificate = trust },
            dns = new { resolvers = new[] { "1.1.1.1" } },
            routing = new { mode },
            tun = new { mtu = 1400, ipv6Enabled = true },
            controlPlane = new { baseUrl = "https://localhost:8443", pinnedPeerCertSha256 = new string('b', 64) },
            nodeId = "node-1", credentialRef = "device:d1"
        });
        var profile = TunnelProfile.Parse(json) with { ShadowTLS = new ShadowTLSProfile(9443, "cdn.example.org", new string('s', 40)) };
        profile.Validate();
        var routing = RoutingSettings.Default with { Mode = mode, ConnectionMode = connectionMode, ExcludedDomains = ["example.org"] };
        var envelope = new ConfigRenderer().Render(profile, new string('p', 40), routing);
        var runtime = new PrivilegedTunnelRuntime(NullLogger<PrivilegedTunnelRuntime>.Instance);

        var error = Record.Exception(() => runtime.Start(envelope, ["127.0.0.1"]));

        Assert.NotNull(error);
        Assert.Contains(ss ? "AddEndpointBypass" : "RequireShadowTlsCoreAsync", error.StackTrace);
    }
}
