using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Torvero.Service;

namespace Torvero.App.Services;

/// <summary>
/// What the service reports in a reply. State is "connected" (a core runs), "blocked" (the
/// fail-closed block is armed and no core runs) or "disconnected". ConnectionMode is never null:
/// a reply without one reads as "tun". ProxyPort is the local mixed port of a systemProxy session,
/// e.g. { State: "connected", ConnectionMode: "systemProxy", ProxyPort: 53001 }.
/// </summary>
public sealed record TunnelServiceStatus(
    string State,
    string ConnectionMode,
    int? CorePid = null,
    DateTimeOffset? StartedAt = null,
    int? ProxyPort = null,
    long? UploadBytes = null,
    long? DownloadBytes = null,
    string? RoutingMode = null,
    long? LatencyMs = null,
    string? Code = null,
    int? NativeCode = null);

/// <summary>
/// Speaks the service's pipe contract (Torvero.Service.PipeRequest): one JSON line out and one
/// PipeResponse line back per connection. A reply with ok:false throws
/// InvalidOperationException(code), e.g. "RoutingModeUnavailable"; a service that is not listening,
/// closes the pipe or does not answer in time throws IOException, never TimeoutException.
/// </summary>
public sealed class TunnelServiceClient
{
    private readonly string pipeName;
    private string? routingSessionToken;

    public TunnelServiceClient() : this(PipeProtocol.Name) { }

    /// <summary>
    /// pipeName names another service instance, e.g. a test host listening on its own pipe.
    /// </summary>
    public TunnelServiceClient(string pipeName) => this.pipeName = pipeName;

    /// <summary>
    /// Sends {"version":1,"command":"status"}; State, modes, ports and traffic totals as the
    /// service sees them now.
    /// </summary>
    public async Task<TunnelServiceStatus> StatusAsync(CancellationToken token = default)
        => ToStatus(Checked(await ExchangeAsync(new(PipeProtocol.Version, "status"), token)));

    /// <summary>
    /// Starts (or replaces) the session: envelope is ConfigRenderer.Render's text, endpoints are the
    /// IPv4 addresses that must bypass the tunnel (ControlPlaneClient.PrepareTransportAsync, at most
    /// 16), blockedApplications are the paths RoutingSettings.BlockedApplications names, and the
    /// recovery node (IPv4 and port) is what the armed block lets the new core reach. The reply
    /// carries corePid, startedAt, connectionMode, proxyPort and routingMode; the routing session
    /// token in it is kept here for ChangeRoutingModeAsync. The service may take about a minute.
    /// </summary>
    public async Task<TunnelServiceStatus> ConnectAsync(
        string envelope,
        IReadOnlyList<string> endpoints,
        IReadOnlyList<string> blockedApplications,
        string? recoveryAddress = null,
        int recoveryPort = 0,
        CancellationToken token = default)
        => ToStatus(Checked(await ExchangeAsync(
            new(PipeProtocol.Version, "connect", envelope, endpoints, blockedApplications, recoveryAddress, recoveryPort),
            token)));

    /// <summary>
    /// Stops the cores, removes the session's routes and lifts the block; the service remembers the
    /// endpoints from the connect.
    /// </summary>
    public Task DisconnectAsync(CancellationToken token = default)
        => SendAsync(new(PipeProtocol.Version, "disconnect"), token);

    /// <summary>
    /// Arms the fail-closed block (only loopback and the client's recovery traffic pass), e.g.
    /// before a reconnect or before the system proxy is restored.
    /// </summary>
    public Task ArmAsync(CancellationToken token = default) => SendAsync(new(PipeProtocol.Version, "arm"), token);

    /// <summary>
    /// Switches the running session between "global" and "exclude"; previousMode must be the mode
    /// the service runs. Fits RoutingSettingsStore.ApplyModeChangeAsync's changeMode, with
    /// ReadRoutingModeAsync(current.Mode) as its readMode.
    /// </summary>
    public Task ChangeRoutingModeAsync(string previousMode, string mode, CancellationToken token = default)
        => SendAsync(new(PipeProtocol.Version, "routingMode", PreviousMode: previousMode, Mode: mode,
            RoutingSessionToken: routingSessionToken), token);

    /// <summary>
    /// The routing mode the running session uses; "" when it is unknown (a failed rollback). With no
    /// session running nothing can have switched, so modeWhenIdle (the mode the change started
    /// from) is returned: readMode = () => ReadRoutingModeAsync(current.Mode).
    /// </summary>
    public async Task<string> ReadRoutingModeAsync(string modeWhenIdle, CancellationToken token = default)
        => await StatusAsync(token) is { State: "connected" } status ? status.RoutingMode ?? "" : modeWhenIdle;

    /// <summary>
    /// Latency through the running core in ms, or null when it has none (no session, or the probe
    /// failed). The first request starts a measurement; while the reply's code is "LatencyPending"
    /// it is asked again every 250 ms until a result comes or the token ends.
    /// </summary>
    public async Task<long?> MeasureActiveLatencyAsync(CancellationToken token = default)
    {
        var start = true;
        while (true)
        {
            var reply = await ExchangeAsync(new(PipeProtocol.Version, "latency", Start: start), token);
            if (reply.Code != "LatencyPending") return Checked(reply).LatencyMs;
            start = false;
            await Task.Delay(250, token);
        }
    }

    private async Task SendAsync(PipeRequest request, CancellationToken token)
        => Checked(await ExchangeAsync(request, token));

    private static PipeResponse Checked(PipeResponse reply)
        => reply.Ok ? reply : throw new InvalidOperationException(string.IsNullOrWhiteSpace(reply.Code) ? "ServiceFailure" : reply.Code);

    private static TunnelServiceStatus ToStatus(PipeResponse reply)
        => new(reply.State ?? "disconnected", reply.ConnectionMode ?? "tun", reply.CorePid, reply.StartedAt, reply.ProxyPort,
            reply.UploadBytes, reply.DownloadBytes, reply.RoutingMode, reply.LatencyMs, reply.Code, reply.NativeCode);

    /// <summary>
    /// A connect may take up to 2 minutes, anything else 30 s; the pipe itself must open within 5 s.
    /// </summary>
    private async Task<PipeResponse> ExchangeAsync(PipeRequest request, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(request.Command == "connect" ? TimeSpan.FromMinutes(2) : TimeSpan.FromSeconds(30));
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(5000, deadline.Token);
            await pipe.WriteAsync(new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(request) + "\n"), deadline.Token);
            await pipe.FlushAsync(deadline.Token);
            using var reader = new StreamReader(pipe, new UTF8Encoding(false));
            var line = await reader.ReadLineAsync(deadline.Token)
                ?? throw new IOException("The tunnel service closed the pipe without a reply");
            var reply = JsonSerializer.Deserialize<PipeResponse>(line)
                ?? throw new IOException("The tunnel service sent an empty reply");
            if (!string.IsNullOrEmpty(reply.RoutingSessionToken)) routingSessionToken = reply.RoutingSessionToken;
            return reply;
        }
        catch (TimeoutException error) { throw new IOException("The tunnel service is not listening", error); }
        catch (UnauthorizedAccessException error) { throw new IOException("The tunnel service refused the pipe", error); }
        catch (JsonException error) { throw new IOException("The tunnel service sent an unreadable reply", error); }
        catch (OperationCanceledException error) when (!token.IsCancellationRequested)
        {
            throw new IOException("The tunnel service did not answer in time", error);
        }
    }
}
