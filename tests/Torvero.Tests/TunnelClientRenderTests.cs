using Microsoft.Extensions.Logging.Abstractions;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.Service;
using Xunit;

namespace Torvero.Tests;

public sealed class TunnelClientRenderTests
{
    /// <summary>
    /// A profile as the client builds it from a bootstrap, rendered and handed to the service's own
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
        var profile = new TunnelProfile(
            4, "node-1", "Node 1",
            new ServerProfile("127.0.0.1", 8443, serverName),
            ss ? new TlsProfile("", [], "") : new TlsProfile(new string('a', 64), ["sha256/" + Convert.ToBase64String(new byte[32])],
                MihomoDelay.IsNodeCAHost(serverName) ? "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----" : ""),
            new DnsProfile(["1.1.1.1"]),
            new RoutingProfile(mode),
            new TunProfile(1400, true))
        {
            TransportProtocol = protocol,
            NodeId = "node-1",
            CredentialRef = "device:d1",
            ShadowTLS = new ShadowTLSProfile(9443, "cdn.example.org", new string('s', 40))
        };
        var routing = RoutingSettings.Default with { Mode = mode, ConnectionMode = connectionMode, ExcludedDomains = ["example.org"] };
        var envelope = new ConfigRenderer().Render(profile, new string('p', 40), routing);
        var runtime = new PrivilegedTunnelRuntime(NullLogger<PrivilegedTunnelRuntime>.Instance);

        var error = Record.Exception(() => runtime.Start(envelope, ["127.0.0.1"]));

        Assert.NotNull(error);
        Assert.Contains(ss ? "AddEndpointBypass" : "RequireShadowTlsCoreAsync", error.StackTrace);
    }
}
