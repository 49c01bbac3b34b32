using System.Net;
using System.Net.Sockets;

namespace Torvero.App.Services;

/// <summary>
/// The window's connectivity probe through a running session: an HTTP 204 check that either leaves
/// from the TUN address with names resolved by the tunnel's DNS, or goes through the local mixed
/// port in systemProxy mode.
/// </summary>
internal sealed class TunnelAdapter
{
    /// <summary>
    /// True only when http://host/generate_204 answers 204 within 5 seconds. Every failure,
    /// cancellation included, reads as false, e.g. a TUN that is not up yet or a proxy port that
    /// refuses; the caller decides what a failure means.
    /// </summary>
    public async Task<bool> VerifyTunnelAsync(IPAddress tunnelAddress, IPEndPoint tunnelDns, int? proxyPort, string host,
        CancellationToken cancellationToken)
    {
        try
        {
            using var handler = new SocketsHttpHandler
            {
                UseProxy = proxyPort is not null,
                Proxy = proxyPort is { } port ? new WebProxy($"http://127.0.0.1:{port}") : null,
            };
            if (proxyPort is null)
                handler.ConnectCallback = async (context, token) =>
                {
                    var addresses = await TunnelEndpointAddresses.ResolveThroughTunnelAsync(
                        context.DnsEndPoint.Host, tunnelAddress, tunnelDns, token);
                    var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        // Binding to the TUN address makes the connection leave through the tunnel.
                        socket.Bind(new IPEndPoint(tunnelAddress, 0));
                        await socket.ConnectAsync(addresses.First(), context.DnsEndPoint.Port, token);
                        return new NetworkStream(socket, true);
                    }
                    catch
                    {
                        socket.Dispose();
                        throw;
                    }
                };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
            using var response = await client.GetAsync($"http://{host}/generate_204", cancellationToken);
            return response.StatusCode == HttpStatusCode.NoContent;
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("connection.tunnel-probe", error);
            return false;
        }
    }
}
