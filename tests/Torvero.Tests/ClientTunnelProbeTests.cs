/*
 * Runs TunnelAdapter.VerifyTunnelAsync against a loopback TCP listener that acts as the HTTP
 * proxy. The probe must pass only on a 204 answer, and must return false rather than throw when
 * the proxy port is closed. The address and DNS endpoint arguments stay fixed; only the proxied
 * request line and the result are checked.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Torvero.App.Services;
using Xunit;

namespace Torvero.Tests;

/// <summary>The connectivity probe the connect flow and health checks run (TunnelAdapter), in systemProxy form.</summary>
public sealed class ClientTunnelProbeTests
{
    /// <summary>A one-request loopback proxy that answers with the given status line.</summary>
    private static async Task<bool> ProbeThroughProxyAsync(string statusLine)
    {
        // Port 0 lets the system pick a free port, which is read back after Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var buffer = new byte[4096];
            var request = "";
            while (!request.Contains("\r\n\r\n")) request += Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            Assert.StartsWith("GET http://probe.test/generate_204 ", request);
            await stream.WriteAsync(Encoding.ASCII.GetBytes(statusLine + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        });
        try
        {
            return await new TunnelAdapter().VerifyTunnelAsync(IPAddress.Parse("10.89.0.1"),
                new IPEndPoint(IPAddress.Parse("10.89.0.2"), 53), port, "probe.test", CancellationToken.None);
        }
        finally
        {
            // Awaiting the server task surfaces its assertion failures in the test.
            await serve;
            listener.Stop();
        }
    }

    [Fact]
    public async Task PassesOnlyOnNoContent()
    {
        Assert.True(await ProbeThroughProxyAsync("HTTP/1.1 204 No Content"));
        Assert.False(await ProbeThroughProxyAsync("HTTP/1.1 200 OK"));
    }

    [Fact]
    public async Task ClosedProxyPortFailsWithoutThrowing()
    {
        // Starting and stopping a listener yields a port that nothing listens on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.False(await new TunnelAdapter().VerifyTunnelAsync(IPAddress.Parse("10.89.0.1"),
            new IPEndPoint(IPAddress.Parse("10.89.0.2"), 53), port, "probe.test", CancellationToken.None));
    }
}
