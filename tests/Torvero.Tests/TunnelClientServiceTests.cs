using System.IO;
using Microsoft.Extensions.Hosting;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.Service;
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// The client's TunnelServiceClient against the service host as Program builds it, on a pipe and
/// data directory of its own; no session can run here, so the runtime stays stopped.
/// </summary>
public sealed class TunnelClientServiceTests : RunningServiceHost
{
    [Fact]
    public async Task IdleServiceReportsItsStatusAndNoLatency()
    {
        var client = new TunnelServiceClient(pipeName);

        var status = await client.StatusAsync();

        Assert.Equal("disconnected", status.State);
        Assert.Equal("tun", status.ConnectionMode);
        Assert.Null(status.CorePid);
        Assert.Null(await client.MeasureActiveLatencyAsync());
    }

    /// <summary>
    /// "direct" is a saved routing mode the envelope refuses, so the service answers its code.
    /// </summary>
    [Fact]
    public async Task RefusedConnectThrowsTheServiceCode()
    {
        var profile = new TunnelProfile(4, "node-1", "Node 1", new ServerProfile("127.0.0.1", 8443, "edge.example.net"),
            new TlsProfile("", [], ""), new DnsProfile(["1.1.1.1"]), new RoutingProfile("global"), new TunProfile(1400, true))
        {
            TransportProtocol = "ss",
            ShadowTLS = new ShadowTLSProfile(9443, "cdn.example.org", new string('s', 40))
        };
        var envelope = new ConfigRenderer().Render(profile, new string('p', 40), RoutingSettings.Default with { Mode = "direct" });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new TunnelServiceClient(pipeName).ConnectAsync(envelope, ["127.0.0.1"], []));

        Assert.Equal("InvalidRoutingRules", error.Message);
    }

    [Fact]
    public async Task NoServiceListeningThrowsIOException()
        => await Assert.ThrowsAsync<IOException>(() => new TunnelServiceClient(pipeName + ".none").StatusAsync());

    /// <summary>
    /// The service has no session to switch, so the change fails as unavailable rather than as a
    /// failed rollback, and nothing is saved.
    /// </summary>
    [Fact]
    public async Task ModeChangeWithoutRunningSessionIsUnavailableAndSavesNothing()
    {
        var client = new TunnelServiceClient(pipeName);
        var current = RoutingSettings.Default with { Mode = "global" };
        RoutingSettings? saved = null;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RoutingSettingsStore.ApplyModeChangeAsync(
            current, current with { Mode = "exclude" },
            (previous, mode) => client.ChangeRoutingModeAsync(previous, mode),
            () => client.ReadRoutingModeAsync(current.Mode),
            settings => saved = settings));

        Assert.Equal("RoutingModeUnavailable", error.Message);
        Assert.Null(saved);
    }
}
