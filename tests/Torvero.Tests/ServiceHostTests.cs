using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Torvero.Service;
using Xunit;

namespace Torvero.Tests;

/// <summary>
/// The service host as Program builds it, on a pipe and data directory of its own.
/// </summary>
public sealed class ServiceHostTests : RunningServiceHost
{
    [Fact]
    public async Task StatusIsAnsweredOverThePipe()
    {
        var reply = await SendAsync(new PipeRequest(PipeProtocol.Version, "status"));

        Assert.True(reply.Ok);
        Assert.Equal("disconnected", reply.State);
        Assert.Null(reply.CorePid);
    }

    /// <summary>
    /// Each envelope asks for systemProxy, which Start records only after it stops the old session,
    /// so a refusal that got that far would show in ConnectionMode.
    /// </summary>
    [Theory]
    [InlineData(null, "203.0.113.5", "InvalidProfileData")]
    [InlineData("0.0.0.0", "203.0.113.5", "InvalidLoopbackSession")]
    [InlineData("127.0.0.1", "2001:db8::1", "InvalidNodeAddress")]
    public async Task RefusedEnvelopeAnswersItsCodeAndLeavesTheRuntime(string? bindAddress, string endpoint, string code)
    {
        var envelope = bindAddress is null ? "{\"connectionMode\":\"systemProxy\"}" : SsEnvelope(bindAddress);

        var reply = await SendAsync(new PipeRequest(PipeProtocol.Version, "connect", envelope, [endpoint]));

        Assert.False(reply.Ok);
        Assert.Equal(code, reply.Code);
        var runtime = host.Services.GetRequiredService<PrivilegedTunnelRuntime>();
        Assert.False(runtime.IsRunning);
        Assert.Equal("tun", runtime.ConnectionMode);
        Assert.Null(runtime.ProxyPort);
        Assert.False(Directory.Exists(dataDirectory));
    }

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

    private async Task<PipeResponse> SendAsync(PipeRequest request)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(request).Append((byte)'\n').ToArray());
        using var reader = new StreamReader(pipe);
        return JsonSerializer.Deserialize<PipeResponse>(await reader.ReadLineAsync() ?? "")!;
    }
}
