using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.Service;
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// The client's TunnelServiceClient against the service host as Program builds it, on a pipe and
/// data directory of its own for each test; no session can run here, so the runtime stays stopped.
/// </summary>
[Collection(nameof(TunnelClientServiceTests))]
public sealed class TunnelClientServiceTests : IAsyncLifetime
{
    private readonly string pipeName = "Torvero.Tests." + Guid.NewGuid().ToString("N");
    private readonly string dataDirectory = Path.Combine(Path.GetTempPath(), "torvero-tests-" + Guid.NewGuid().ToString("N"));
    private IHost host = null!;

    public Task InitializeAsync()
    {
        host = Program.CreateHost([], pipeName, dataDirectory);
        return host.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await host.StopAsync();
        host.Dispose();
    }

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
    /// Start refuses each envelope before it stops anything, so the client throws the service's code
    /// and the runtime keeps its defaults. The hand-made envelopes ask for systemProxy, which Start
    /// records only after it stops the old session, so a refusal that got that far would show in
    /// ConnectionMode; "direct" is a saved routing mode the rendered envelope passes on and Start refuses.
    /// </summary>
    [Theory]
    [MemberData(nameof(RefusedEnvelopes))]
    public async Task RefusedConnectThrowsTheServiceCodeAndLeavesTheRuntime(string envelope, string endpoint, string code)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new TunnelServiceClient(pipeName).ConnectAsync(envelope, [endpoint], []));

        Assert.Equal(code, error.Message);
        var runtime = host.Services.GetRequiredService<PrivilegedTunnelRuntime>();
        Assert.False(runtime.IsRunning);
        Assert.Equal("tun", runtime.ConnectionMode);
        Assert.Null(runtime.ProxyPort);
        Assert.False(Directory.Exists(dataDirectory));
    }

    public static TheoryData<string, string, string> RefusedEnvelopes() => new()
    {
        { "{\"connectionMode\":\"systemProxy\"}", "203.0.113.5", "InvalidProfileData" },
        { SsEnvelope("0.0.0.0"), "203.0.113.5", "InvalidLoopbackSession" },
        { SsEnvelope("127.0.0.1"), "2001:db8::1", "InvalidNodeAddress" },
        { DirectEnvelope(), "127.0.0.1", "InvalidRoutingRules" }
    };

    /// <summary>
    /// An envelope that passes every check of the ss path, with the given bind address.
    /// </summary>
    private static string SsEnvelope(string bindAddress) => new JsonObject
    {
        ["protocol"] = "ss", ["schemaVersion"] = 2, ["socksPort"] = 20800, ["connectionMode"] = "systemProxy",
        ["xrayConfig"] = "{}",
        ["mihomoConfig"] = new JsonObject
        {
            ["bind-address"] = bindAddress, ["allow-lan"] = false, ["mixed-port"] = 20800,
            ["tun"] = new JsonObject { ["enable"] = false }, ["dns"] = new JsonObject(),
            ["proxies"] = new JsonArray(new JsonObject
            {
                ["name"] = "node", ["type"] = "ss", ["cipher"] = "aes-128-gcm", ["plugin"] = "shadow-tls",
                ["udp-over-tcp"] = true, ["udp-over-tcp-version"] = 2, ["password"] = new string('p', 32),
                ["plugin-opts"] = new JsonObject
                {
                    ["host"] = "a1.nodes.tunnelhost.example", ["version"] = 3, ["skip-cert-verify"] = false,
                    ["password"] = new string('q', 32)
                }
            })
        }.ToJsonString()
    }.ToJsonString();

    private static string DirectEnvelope()
    {
        var profile = new TunnelProfile(4, "node-1", "Node 1", new ServerProfile("127.0.0.1", 8443, "edge.example.net"),
            new TlsProfile("", [], ""), new DnsProfile(["1.1.1.1"]), new RoutingProfile("global"), new TunProfile(1400, true))
        {
            TransportProtocol = "ss",
            ShadowTLS = new ShadowTLSProfile(9443, "cdn.example.org", new string('s', 40))
        };
        return new ConfigRenderer().Render(profile, new string('p', 40), RoutingSettings.Default with { Mode = "direct" });
    }

    /// <summary>
    /// A connect whose route script takes two seconds (a slow powershell.exe first on PATH) holds
    /// only its own connection: a status sent meanwhile is answered before the connect ends.
    /// </summary>
    [Fact]
    public async Task StatusIsAnsweredWhileAConnectRuns()
    {
        var bin = Directory.CreateTempSubdirectory("torvero-ps-").FullName;
        var script = Path.Combine(bin, "powershell.exe");
        File.WriteAllText(script, "#!/bin/sh\nsleep 2\nexit 1\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // A status then a connect, each written as soon as it connects, so the service finds the
            // line already there and runs the command without yielding.
            var connect = Task.Run(() =>
            {
                using var first = new NamedPipeClientStream(pipeName);
                using var second = new NamedPipeClientStream(pipeName);
                first.Connect(5000);
                first.Write(Encoding.UTF8.GetBytes("{\"version\":1,\"command\":\"status\"}\n"));
                second.Connect(5000);
                second.Write(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
                    new PipeRequest(PipeProtocol.Version, "connect", SsEnvelope("127.0.0.1"), ["127.0.0.1"])) + "\n"));
                return new StreamReader(second).ReadLine();
            });
            await Task.Delay(500);

            var status = await new TunnelServiceClient(pipeName).StatusAsync();

            Assert.False(connect.IsCompleted);
            Assert.Equal("disconnected", status.State);
            Assert.Contains("CoreStartFailed", await connect);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(bin, true);
        }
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

/// <summary>
/// Runs alone: one test puts a slow powershell.exe on the process's PATH.
/// </summary>
[CollectionDefinition(nameof(TunnelClientServiceTests), DisableParallelization = true)]
public sealed class TunnelClientServiceCollection;
