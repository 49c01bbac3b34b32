/*
 * Starts, supervises and tears down the local proxy and tunnel processes for one session. Start
 * validates a JSON envelope and the proxy configuration nested in it, pins host routes to the
 * server endpoints through PowerShell, and launches mihomo-anytls.exe with its config piped on
 * standard input. In "tun" mode it also launches xray.exe from a temporary config file and waits
 * for the tunnel adapter's routes. While a session runs, two bearer-authenticated HttpClient
 * instances on the proxy process's loopback controller serve traffic totals, latency probes and
 * routing-mode switches. Stop kills both processes, while StopPersisted and CleanupRoutes clear
 * processes and routes left by an earlier run.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Torvero.Service;

/// <summary>
/// Holds at most one session at a time: two child processes, two controller clients and one pending
/// latency probe. No locking is done here, so concurrent calls share these fields unguarded.
/// </summary>
internal sealed class PrivilegedTunnelRuntime
{
    private readonly ILogger<PrivilegedTunnelRuntime> _logger;
    /// <summary>
    /// Adapter alias used to find the tunnel adapter and its routes. WaitForTunnelRoutes,
    /// CleanupRoutes and AddEndpointBypass all match on it, so if the tunnel config names its
    /// adapter differently, startup times out waiting for routes.
    /// </summary>
    private const string TunnelInterfaceName = "TaTa AnyTLS Tunnel";
    /// <summary>
    /// Under the machine-wide application data folder; holds the temporary tunnel config while
    /// Start runs.
    /// </summary>
    private readonly string dataDirectory;
    /// <summary>
    /// Resolves to an App\Runtime folder beside the service's base directory, where both
    /// executables and wintun.dll are looked up.
    /// </summary>
    private readonly string runtimeDirectory;
    /// <summary>
    /// Tunnel process (xray.exe), started only in "tun" mode.
    /// </summary>
    private Process? core;
    /// <summary>
    /// Proxy process (mihomo-anytls.exe), started in both connection modes; its loopback controller
    /// is what the HttpClient fields talk to.
    /// </summary>
    private Process? mihomo;
    /// <summary>
    /// Controller client with a 1-second timeout, used for traffic reads and routing switches.
    /// </summary>
    private HttpClient? statistics;
    /// <summary>
    /// Controller client with a 7-second timeout, used only by latency probes.
    /// </summary>
    private HttpClient? latencyController;
    /// <summary>
    /// In-flight or finished-but-unread probe started by ActiveLatency; null when none is pending.
    /// </summary>
    private Task<long?>? activeLatency;

    public PrivilegedTunnelRuntime(ILogger<PrivilegedTunnelRuntime> logger)
    {
        _logger = logger;
        dataDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "TataAnyTLS");
        runtimeDirectory = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "App", "Runtime"));
        // An empty routing mode counts as unset, and ChangeRoutingMode can never switch away from
        // it.
        RoutingMode = "";
        ConnectionMode = "tun";
    }

    public string RoutingMode { get; private set; }
    public string ConnectionMode { get; private set; }
    public int? ProxyPort { get; private set; }
    /// <summary>
    /// Reports the process that carries traffic in the current mode: the proxy process for
    /// "systemProxy", the tunnel process otherwise. Returns null once that process has exited or
    /// been cleared.
    /// </summary>
    public int? ProcessId
    {
        get
        {
            if (ConnectionMode == "systemProxy")
            {
                return mihomo is { HasExited: false } ? mihomo.Id : null;
            }
            return core is { HasExited: false } ? core.Id : null;
        }
    }
    /// <summary>
    /// In "systemProxy" mode this reduces to the proxy process being alive. In "tun" mode both
    /// processes must be alive.
    /// </summary>
    public bool IsRunning => ProcessId is not null && mihomo is { HasExited: false };

    public void Start(string configJson, IReadOnlyList<string> endpointAddresses)
    {
        // Caps the envelope at 8 MiB characters before any parsing takes place.
        if (string.IsNullOrWhiteSpace(configJson) || configJson.Length > 8 * 1024 * 1024)
        {
            throw new InvalidDataException();
        }
        // Rejects a non-object root up front with InvalidDataException. Without this check, the
        // GetProperty calls below would fail with a different exception type.
        using (var envelope = JsonDocument.Parse(configJson))
        {
            if (envelope.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException();
            }
        }
        var mihomoPath = Path.Combine(runtimeDirectory, "mihomo-anytls.exe");
        using var request = JsonDocument.Parse(configJson);
        var root = request.RootElement;
        // GetProperty throws KeyNotFoundException for a missing field, so absent required fields
        // surface as that exception rather than InvalidDataException.
        var protocol = root.GetProperty("protocol").GetString();
        if (protocol is not ("anytls" or "ss") ||
            root.GetProperty("schemaVersion").GetInt32() != 2)
        {
            throw new InvalidDataException("UnsupportedProtocol");
        }
        // This port must also equal the proxy config's mixed-port, and it is the port
        // WaitForLoopback probes.
        var socksPort = root.GetProperty("socksPort").GetInt32();
        if (socksPort is < 1024 or > 65535)
        {
            throw new InvalidDataException("InvalidLoopbackSession");
        }
        // Optional field; a missing one means "". A JSON null gives a null string, which fails the
        // check below.
        var routingMode = root.TryGetProperty("routingMode", out var routingElement)
            ? routingElement.GetString()
            : "";
        if (routingMode is not ("" or "global" or "exclude"))
        {
            throw new InvalidDataException("InvalidRoutingRules");
        }
        // Optional field defaulting to "tun". As with routingMode, a JSON null is rejected.
        var connectionMode = root.TryGetProperty("connectionMode", out var modeElement)
            ? modeElement.GetString()
            : "tun";
        if (connectionMode is not ("tun" or "systemProxy"))
        {
            throw new InvalidDataException("InvalidRoutingRules");
        }
        int? dnsPort = null;
        // The proxy config arrives as a JSON string inside the envelope and is parsed on its own.
        // The same text is parsed again later as a mutable node.
        var mihomoConfigText = root.GetProperty("mihomoConfig").GetString() ??
                               throw new InvalidDataException();
        using (var mihomoDocument = JsonDocument.Parse(mihomoConfigText))
        {
            var config = mihomoDocument.RootElement;
            // Requires a loopback-only listener with LAN access off, its mixed port equal to
            // socksPort, and the proxy's own tun disabled. This leaves adapter creation to the
            // tunnel process alone.
            if (config.GetProperty("bind-address").GetString() != "127.0.0.1" ||
                config.GetProperty("allow-lan").GetBoolean() ||
                config.GetProperty("mixed-port").GetInt32() != socksPort ||
                config.GetProperty("tun").GetProperty("enable").GetBoolean())
            {
                throw new InvalidDataException("InvalidLoopbackSession");
            }
            var proxies = config.GetProperty("proxies");
            // Only the first proxy gets the detailed checks. The indexer throws when the proxies
            // array is empty.
            var proxy = proxies[0];
            // Only the first proxy may carry an inner-ca-pem entry.
            if (proxies.EnumerateArray().Skip(1).Any(item => item.TryGetProperty("inner-ca-pem", out _)))
            {
                throw new InvalidDataException("AnyTLSShadowTLSUnavailable");
            }
            var usesNodeCA = proxy.TryGetProperty("inner-ca-pem", out var innerCA);
            if (protocol == "ss")
            {
                // The plugin host must be a DNS name; an IP literal or any other host form is
                // rejected.
                var sip003Host = proxy.GetProperty("plugin-opts").GetProperty("host").GetString();
                // The ss profile is fixed: aes-128-gcm, shadow-tls plugin version 3 with
                // verification on, and UDP-over-TCP version 2. Both passwords must be at least 32
                // characters and must differ from each other.
                if (usesNodeCA ||
                    proxy.GetProperty("type").GetString() != "ss" ||
                    proxy.GetProperty("cipher").GetString() != "aes-128-gcm" ||
                    proxy.GetProperty("plugin").GetString() != "shadow-tls" ||
                    !proxy.GetProperty("udp-over-tcp").GetBoolean() ||
                    proxy.GetProperty("udp-over-tcp-version").GetInt32() != 2 ||
                    proxy.GetProperty("plugin-opts").GetProperty("version").GetInt32() != 3 ||
                    proxy.GetProperty("plugin-opts").GetProperty("skip-cert-verify").GetBoolean() ||
                    string.IsNullOrEmpty(sip003Host) || IPAddress.TryParse(sip003Host, out _) ||
                    Uri.CheckHostName(sip003Host) != UriHostNameType.Dns ||
                    proxy.GetProperty("password").GetString() is not { Length: >= 32 } innerPassword ||
                    proxy.GetProperty("plugin-opts").GetProperty("password").GetString() is not { Length: >= 32 } shadowTlsPassword ||
                    string.Equals(
                        innerPassword,
                        shadowTlsPassword,
                        StringComparison.Ordinal)
                    )
                {
                    throw new InvalidDataException("UnsupportedProtocol");
                }
            }
            else
            {
                // Whether inner-ca-pem is present must match what MihomoDelay.IsNodeCAHost says
                // about the inner sni. When it is present, it must be a non-blank string.
                if (usesNodeCA != MihomoDelay.IsNodeCAHost(
                        proxy.GetProperty("sni").GetString()) ||
                    usesNodeCA &&
                    (innerCA.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(innerCA.GetString()))
                )
                {
                    throw new InvalidDataException("AnyTLSShadowTLSUnavailable");
                }
                // The outer SNI must be a DNS name that differs, ignoring case, from the inner
                // sni. The outer password must be 32 to 4096 UTF-8 bytes and differ from the
                // anytls password. Verification must be the literal false, with one or two SPKI
                // pins, no fingerprint, no shadow-tls-opts, and an empty certificate list under
                // tls.
                if (!proxy.TryGetProperty("shadow-tls-outer-opts", out var outer) ||
                    outer.ValueKind != JsonValueKind.Object ||
                    !outer.TryGetProperty("sni", out var outerName) ||
                    outerName.ValueKind != JsonValueKind.String ||
                    !outer.TryGetProperty("password", out var outerPassword) ||
                    outerPassword.ValueKind != JsonValueKind.String ||
                    outerName.GetString() is not { Length: > 0 } outerSni ||
                    Uri.CheckHostName(outerSni) != UriHostNameType.Dns ||
                    outerPassword.GetString() is not { } outerShadowTlsPassword ||
                    string.IsNullOrWhiteSpace(outerShadowTlsPassword) ||
                    Encoding.UTF8.GetByteCount(outerShadowTlsPassword) is < 32 or > 4096 ||
                    proxy.GetProperty("type").GetString() != "anytls" ||
                    proxy.GetProperty("skip-cert-verify").ValueKind != JsonValueKind.False ||
                    string.IsNullOrWhiteSpace(proxy.GetProperty("sni").GetString()) ||
                    string.Equals(
                        outerSni,
                        proxy.GetProperty("sni").GetString(),
                        StringComparison.OrdinalIgnoreCase) ||
                    proxy.GetProperty("password").GetString() is not { Length: > 0 } anytlsPassword ||
                    string.Equals(anytlsPassword, outerShadowTlsPassword, StringComparison.Ordinal) ||
                    proxy.GetProperty("spki-pins").GetArrayLength() is < 1 or > 2 ||
                    proxy.TryGetProperty("fingerprint", out _) ||
                    proxy.TryGetProperty("shadow-tls-opts", out _) ||
                    config.GetProperty("tls").GetProperty("custom-certifactes").GetArrayLength() != 0)
                {
                    throw new InvalidDataException("AnyTLSShadowTLSUnavailable");
                }
                // Blocks on the async check, passing the executable path and the value
                // NodeCAMinVersion gives for the inner sni. An exception here aborts Start before
                // the running session is touched.
                MihomoDelay.RequireShadowTlsCoreAsync(
                    mihomoPath,
                    CancellationToken.None,
                    MihomoDelay.NodeCAMinVersion(proxy.GetProperty("sni").GetString())
                ).GetAwaiter().GetResult();
            }
            var dnsValue = config.GetProperty("dns");
            var dnsListen = dnsValue.TryGetProperty("listen", out var dnsElement)
                ? dnsElement.GetString()
                : "";
            if (!string.IsNullOrEmpty(dnsListen))
            {
                if (!IPEndPoint.TryParse(dnsListen, out var dnsEndpoint) ||
                    !dnsEndpoint.Address.Equals(IPAddress.Loopback) ||
                    dnsEndpoint.Port < 1024 ||
                    dnsEndpoint.Port == socksPort
                )
                {
                    throw new InvalidDataException("InvalidLoopbackSession");
                }
                dnsPort = dnsEndpoint.Port;
            }
            // Tunnel mode needs the DNS listener; system-proxy mode does not.
            if (connectionMode == "tun" && dnsPort is null)
            {
                throw new InvalidDataException("InvalidLoopbackSession");
            }
        }
        // From here on configJson holds the tunnel config text that gets written to disk.
        configJson = root.GetProperty("xrayConfig").GetString() ??
                     throw new InvalidDataException();
        // Endpoints are validated before Stop, so bad input is rejected without tearing down the
        // current session.
        var endpoints = ValidateEndpoints(endpointAddresses);
        // All checks above are read-only. From this point the previous session is gone, so any
        // later failure leaves the runtime stopped.
        Stop();
        ConnectionMode = connectionMode;
        RoutingMode = routingMode ?? "";
        ProxyPort = connectionMode == "systemProxy" ? socksPort : null;
        // In "tun" mode this pins a /32 route for each endpoint. In "systemProxy" mode the list is
        // empty, so the script only looks up the physical default route's alias.
        var bypassAlias = AddEndpointBypass(ConnectionMode == "tun" ? endpoints : Array.Empty<string>());
        if (string.IsNullOrWhiteSpace(bypassAlias))
        {
            throw new InvalidDataException("InvalidRoutingRules");
        }
        var mihomoConfig = JsonNode.Parse(mihomoConfigText)!.AsObject();
        // Sets interface-name to the alias of the physical default route that the script found.
        mihomoConfig["interface-name"] = bypassAlias;
        // Binding port 0 makes the OS pick a free loopback port. The listener is released straight
        // away so the proxy process can claim that port as its controller.
        var probeSocket = new TcpListener(IPAddress.Loopback, 0);
        probeSocket.Start();
        var controllerEndpoint = (IPEndPoint)probeSocket.LocalEndpoint;
        probeSocket.Stop();
        // 32 random bytes encode to 44 Base64 characters, which meets the minimum of 32 that
        // UpdateRoutingModeAsync demands of the bearer token.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        // Both controller clients share the captured port and secret. They bypass any system
        // proxy, refuse redirects and cap response bodies at 2 MiB.
        HttpClient CreateController(TimeSpan timeout)
        {
            return new HttpClient(new HttpClientHandler { UseProxy = false,
                    AllowAutoRedirect = false })
                { BaseAddress = new Uri($"http://127.0.0.1:{controllerEndpoint.Port}"),
                Timeout = timeout,
                MaxResponseContentBufferSize = 2L * 1024 * 1024,
                DefaultRequestHeaders =
                    { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret) }
                };
        }
        mihomoConfig["external-controller"] = $"127.0.0.1:{controllerEndpoint.Port}";
        mihomoConfig["secret"] = secret;
        mihomoConfig["unified-delay"] = true;
        mihomoConfigText = mihomoConfig.ToJsonString();
        var xrayPath = Path.Combine(runtimeDirectory, "xray.exe");
        var wintunPath = Path.Combine(runtimeDirectory, "wintun.dll");
        // The tunnel executable and wintun.dll are only required in "tun" mode.
        if (ConnectionMode == "tun" &&
            (!File.Exists(xrayPath) || !File.Exists(wintunPath)))
        {
            throw new FileNotFoundException("The installed tunnel runtime is incomplete");
        }
        if (!File.Exists(mihomoPath))
        {
            throw new FileNotFoundException("The installed AnyTLS runtime is incomplete");
        }
        // Reapplies the restricted ACL before the config file is written.
        EnsurePrivateDataDirectory();
        var configPath = Path.Combine(dataDirectory, "service-runtime.json");
        // The file is written even in "systemProxy" mode; the finally block below deletes it in
        // every case.
        File.WriteAllText(configPath, configJson);
        try
        {
            // "-f -" makes the process read its config from standard input, so the controller
            // secret is never written to disk. Closing stdin after the write ends that input.
            var mihomoInfo = new ProcessStartInfo(mihomoPath)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                CreateNoWindow = true,
                WorkingDirectory = runtimeDirectory
            };
            mihomoInfo.ArgumentList.Add("-f");
            mihomoInfo.ArgumentList.Add("-");
            mihomo = Process.Start(mihomoInfo) ?? throw new InvalidOperationException("AnyTLS core could not start");
            mihomo.StandardInput.Write(mihomoConfigText);
            mihomo.StandardInput.Close();
            // Each wait allows up to 8 seconds: first the mixed port, then the DNS port when one
            // is configured.
            WaitForLoopback(socksPort, mihomo);
            if (dnsPort is int checkedDnsPort)
            {
                WaitForLoopback(checkedDnsPort, mihomo);
            }
            // The clients are created only after the ports answer. System-proxy mode ends here
            // with no tunnel process.
            statistics = CreateController(TimeSpan.FromSeconds(1));
            latencyController = CreateController(TimeSpan.FromSeconds(7));
            if (ConnectionMode == "systemProxy")
            {
                return;
            }
            var info = new ProcessStartInfo(xrayPath)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = false,
                CreateNoWindow = true,
                WorkingDirectory = runtimeDirectory
            };
            info.ArgumentList.Add("run");
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add(configPath);
            // Standard error is read asynchronously with no handler attached, so its lines are
            // discarded while the pipe keeps draining.
            core = Process.Start(info) ?? throw new InvalidOperationException("Tunnel core could not start");
            core.BeginErrorReadLine();
            // A timeout makes the script exit with 3, which RunPowerShell turns into an exception
            // handled by the catch below.
            WaitForTunnelRoutes();
            // Catches the tunnel process dying even though its routes had appeared.
            if (core.HasExited)
            {
                _logger.LogError(
                    "Tunnel core exited during startup with code {ExitCode}",
                    core.ExitCode);
                core.Dispose();
                core = null;
                throw new InvalidOperationException("Tunnel core could not start");
            }
        }
        catch
        {
            // Kills whatever started and disposes the clients before the exception propagates.
            Stop();
            throw;
        }
        finally
        {
            // Deleting the file is best-effort; a deletion error is swallowed so it cannot hide
            // the outcome of Start.
            try
            {
                File.Delete(configPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Acts as a compare-and-set: the caller's previousMode must equal the recorded RoutingMode.
    /// All controller calls share one 8-second deadline. A failed rollback sets RoutingMode to "",
    /// which blocks further switches until the next Start. RoutingModeUnavailable keeps the old
    /// mode, because in that case the rollback succeeded.
    /// </summary>
    public void ChangeRoutingMode(string previousMode, string mode)
    {
        if (!IsRunning || statistics is null || RoutingMode != previousMode)
        {
            throw new InvalidOperationException("RoutingModeUnavailable");
        }
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            UpdateRoutingModeAsync(statistics, previousMode, mode, deadline.Token).GetAwaiter().GetResult();
            if (!IsRunning)
            {
                throw new InvalidOperationException("CoreNotRunning");
            }
            RoutingMode = mode;
        }
        catch (InvalidOperationException exception)
            when (exception.Message == "RoutingRollbackFailed")
        {
            RoutingMode = "";
            throw;
        }
    }

    /// <summary>
    /// Maps a mode to the selections of two groups: "exclude" puts anytls-routing on
    /// domestic-direct and anytls-exclusions on DIRECT, and "global" puts both on GLOBAL. It checks
    /// the live selections against previousMode, switches both groups, then closes connections
    /// still on the old route. If any step fails, it restores the old selections.
    /// </summary>
    internal static async Task UpdateRoutingModeAsync(
        HttpClient client,
        string previousMode,
        string mode,
        CancellationToken cancellationToken
    )
    {
        // Also requires a loopback http controller and a bearer token of at least 32 characters.
        if (mode is not ("global" or "exclude") ||
            previousMode is not ("global" or "exclude") ||
            client.BaseAddress is not { IsLoopback: true, Scheme: "http" } ||
            client.DefaultRequestHeaders.Authorization is not { Scheme: "Bearer", Parameter.Length: >= 32 })
        {
            throw new InvalidDataException("InvalidRoutingRules");
        }
        var previous = new Dictionary<string, string>
        {
            ["anytls-routing"] = previousMode == "exclude" ? "domestic-direct" : "GLOBAL",
            ["anytls-exclusions"] = previousMode == "exclude" ? "DIRECT" : "GLOBAL"
        };
        var targets = new Dictionary<string, string>
        {
            ["anytls-routing"] = mode == "exclude" ? "domestic-direct" : "GLOBAL",
            ["anytls-exclusions"] = mode == "exclude" ? "DIRECT" : "GLOBAL"
        };
        // A mismatch throws before anything changes, so no rollback is needed here.
        foreach (var pair in previous)
        {
            if (await GetProxyValueAsync(client, pair.Key, cancellationToken) != pair.Value)
            {
                throw new InvalidOperationException("RoutingModeUnavailable");
            }
        }
        // Asking for the current mode only verifies it.
        if (mode == previousMode)
        {
            return;
        }
        try
        {
            foreach (var pair in targets)
            {
                await SelectProxyValueAsync(client, pair.Key, pair.Value, cancellationToken);
            }
            // Claims connections whose chains hold a group name together with its old value.
            // Example: previous "exclude" matches a chain containing both "anytls-exclusions" and
            // "DIRECT".
            var closedConnections = await ClaimConnectionsAsync(client, previous, cancellationToken);
            var attempt = 0;
            // Runs at most three delete-and-recheck rounds. Any connection still on the old route
            // after the third round fails the switch.
            while (closedConnections.Count > 0 &&
                   attempt < 3)
            {
                foreach (var connectionId in closedConnections)
                {
                    using var close = await client.DeleteAsync("/connections/" + connectionId, cancellationToken);
                    if (close.StatusCode != HttpStatusCode.NoContent)
                    {
                        throw new InvalidDataException("InvalidRoutingRules");
                    }
                }
                closedConnections = await ClaimConnectionsAsync(client, previous, cancellationToken);
                attempt++;
            }
            if (closedConnections.Count != 0)
            {
                throw new InvalidDataException("InvalidRoutingRules");
            }
        }
        catch (Exception error)
        {
            // Rollback gets its own 5-second deadline, because the caller's token may already be
            // cancelled.
            using var rollbackDeadline = new CancellationTokenSource(
                TimeSpan.FromSeconds(5));
            var rollbackFailed = false;
            // Tries every group even after one fails, so as much as possible is restored.
            foreach (var pair in previous)
            {
                try
                {
                    await SelectProxyValueAsync(client, pair.Key, pair.Value, rollbackDeadline.Token);
                }
                catch
                {
                    rollbackFailed = true;
                }
            }
            // Closes connections opened on the new route only after both old selections are back,
            // using the same three-round limit.
            if (!rollbackFailed)
            {
                try
                {
                    var closedConnections = await ClaimConnectionsAsync(client, targets, rollbackDeadline.Token);
                    var attempt = 0;
                    while (closedConnections.Count > 0 && attempt < 3)
                    {
                        foreach (var connectionId in closedConnections)
                        {
                            using var close = await client.DeleteAsync(
                                "/connections/" + connectionId, rollbackDeadline.Token);
                            if (close.StatusCode != HttpStatusCode.NoContent)
                            {
                                throw new InvalidDataException("InvalidRoutingRules");
                            }
                        }
                        closedConnections = await ClaimConnectionsAsync(client, targets, rollbackDeadline.Token);
                        attempt++;
                    }
                    if (closedConnections.Count != 0)
                    {
                        rollbackFailed = true;
                    }
                }
                catch
                {
                    rollbackFailed = true;
                }
            }
            if (rollbackFailed)
            {
                // RoutingRollbackFailed means the controller's selections are unknown. Either way
                // the original error is kept as the inner exception.
                throw new InvalidOperationException("RoutingRollbackFailed", error);
            }
            throw new InvalidOperationException("RoutingModeUnavailable", error);
        }
    }

    /// <summary>
    /// Returns the cumulative upload and download totals the controller reports in /connections.
    /// Missing, non-integer or negative totals throw InvalidDataException.
    /// </summary>
    public async Task<(long Upload, long Download)> ReadTrafficAsync(CancellationToken cancellationToken)
    {
        // Copies the field once so a concurrent Stop setting it to null cannot slip in between the
        // null check and its use.
        var client = statistics;
        if (client is null || !IsRunning)
        {
            throw new InvalidOperationException("CoreNotRunning");
        }
        using var response = await client.GetAsync("/connections", cancellationToken);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        if (!root.TryGetProperty("uploadTotal", out var upload) ||
            !upload.TryGetInt64(out var uploadTotal) ||
            uploadTotal < 0 ||
            !root.TryGetProperty("downloadTotal", out var download) ||
            !download.TryGetInt64(out var downloadTotal) ||
            downloadTotal < 0)
        {
            throw new InvalidDataException("InvalidResponse");
        }
        return (uploadTotal, downloadTotal);
    }

    /// <summary>
    /// A polling API. A call with start begins a probe when none is pending or the last one has
    /// finished, which discards an unread result. While the probe runs, calls return (true, null).
    /// The first call after it completes returns the result and clears it, so the next call without
    /// start returns (false, null).
    /// </summary>
    public (bool Testing, long? Result) ActiveLatency(bool start)
    {
        var controller = latencyController;
        if (controller is null || !IsRunning)
        {
            return (false, null);
        }
        if (start && (activeLatency?.IsCompleted ?? true))
        {
            activeLatency = MeasureActiveLatencyAsync();
        }
        var test = activeLatency;
        if (test is null)
        {
            return (false, null);
        }
        if (!test.IsCompleted)
        {
            return (true, null);
        }
        activeLatency = null;
        return (false, test.GetAwaiter().GetResult());

        // The 8-second deadline sits above the client's 7-second timeout. The listed failures
        // become a null result logged at debug level; any other exception resurfaces through
        // GetResult in the caller.
        async Task<long?> MeasureActiveLatencyAsync()
        {
            using var deadline = new CancellationTokenSource(
                TimeSpan.FromSeconds(8));
            try
            {
                return await MihomoDelay.MeasureAsync(controller, deadline.Token);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or
                OperationCanceledException or JsonException or InvalidOperationException)
            {
                _logger.LogDebug("AnyTLS active latency was unavailable ({ErrorType})", exception.GetType().Name);
                return null;
            }
        }
    }

    /// <summary>
    /// Disposes the clients, then kills the tunnel process and then the proxy process, each with
    /// its whole process tree and up to 5 seconds to exit. ConnectionMode and ProxyPort keep their
    /// last values, which CleanupRoutes relies on.
    /// </summary>
    public void Stop()
    {
        statistics?.Dispose();
        statistics = null;
        latencyController?.Dispose();
        latencyController = null;
        activeLatency = null;
        RoutingMode = "";
        if (core is { HasExited: false })
        {
            core.Kill(true);
            core.WaitForExit(5000);
        }
        core?.Dispose();
        core = null;
        if (mihomo is { HasExited: false })
        {
            mihomo.Kill(true);
            mihomo.WaitForExit(5000);
        }
        mihomo?.Dispose();
        mihomo = null;
    }

    /// <summary>
    /// Clears processes from an earlier service run. The given PID is killed only if its executable
    /// is this runtime's xray.exe, so a reused PID that belongs to another program is left alone.
    /// Every mihomo-anytls process is then killed only if its path matches this runtime.
    /// </summary>
    public void StopPersisted(int? processId)
    {
        const int CoreExitTimeoutMilliseconds = 5_000;
        if (processId is > 0)
        {
            try
            {
                using var process = Process.GetProcessById(processId.Value);
                var expectedPath = Path.GetFullPath(Path.Combine(runtimeDirectory, "xray.exe"));
                if (string.Equals(
                        Path.GetFullPath(process.MainModule?.FileName ?? ""),
                        expectedPath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    process.Kill(true);
                    process.WaitForExit(CoreExitTimeoutMilliseconds);
                }
            }
            catch (ArgumentException)
            {
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }
        var expectedMihomoPath = Path.GetFullPath(Path.Combine(runtimeDirectory, "mihomo-anytls.exe"));
        foreach (var process in Process.GetProcessesByName("mihomo-anytls"))
        {
            using (process)
            {
                try
                {
                    // Reading MainModule can throw Win32Exception for processes this service
                    // cannot inspect; such processes are skipped.
                    if (!string.Equals(
                            Path.GetFullPath(process.MainModule?.FileName ?? ""),
                            expectedMihomoPath,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    process.Kill(true);
                    process.WaitForExit(CoreExitTimeoutMilliseconds);
                }
                catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Polls every 100 ms for up to 8 seconds until three things hold: the adapter is Up, IPv4 and
    /// IPv6 defaults are covered either by /0 or by both /1 halves, and the adapter has at least
    /// one DNS server. Otherwise the script exits with 3 and RunPowerShell throws.
    /// </summary>
    private static void WaitForTunnelRoutes()
    {
        RunPowerShell(
            "$deadline=[DateTime]::UtcNow.AddSeconds(8);" +
            "do{$a=Get-NetAdapter -Name '" + TunnelInterfaceName + "' -ErrorAction SilentlyContinue;" +
            "if($a -and $a.Status -eq 'Up'){$prefixes=@(Get-NetRoute -InterfaceIndex $a.ifIndex -ErrorAction SilentlyContinue | Select-Object -ExpandProperty DestinationPrefix);" +
            "$v4='0.0.0.0/0' -in $prefixes -or ('0.0.0.0/1' -in $prefixes -and '128.0.0.0/1' -in $prefixes);" +
            "$v6='::/0' -in $prefixes -or ('::/1' -in $prefixes -and '8000::/1' -in $prefixes);" +
            "$dns=@(Get-DnsClientServerAddress -InterfaceIndex $a.ifIndex -ErrorAction SilentlyContinue | ForEach-Object {$_.ServerAddresses});" +
            "if($v4 -and $v6 -and $dns.Count -gt 0){exit 0}};Start-Sleep -Milliseconds 100}while([DateTime]::UtcNow -lt $deadline);exit 3");
    }

    /// <summary>
    /// Polls a TCP connect to the loopback port every 50 ms for up to 8 seconds. It fails at once
    /// if the process exits, rather than waiting out the deadline.
    /// </summary>
    private static void WaitForLoopback(int port, Process process)
    {
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            if (process.HasExited)
            {
                throw new InvalidOperationException("AnyTLS core exited during startup");
            }
            try
            {
                using TcpClient client = new();
                client.Connect("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
        throw new TimeoutException("AnyTLS loopback proxy did not become healthy");
    }

    /// <summary>
    /// Does nothing in system-proxy mode, where no routes were added. ConnectionMode comes from the
    /// last Start and defaults to "tun".
    /// </summary>
    public void CleanupRoutes(IReadOnlyList<string> endpointAddresses)
    {
        if (ConnectionMode == "systemProxy")
        {
            return;
        }
        EnsurePrivateDataDirectory();
        var endpoints = ValidateEndpoints(endpointAddresses);
        // Removes every route on the tunnel alias and every endpoint /32 route, then queries
        // again. The script exits with 3 if any remain, which RunPowerShell reports as a failure.
        RunPowerShell(
            "$ErrorActionPreference='SilentlyContinue';" +
            "Get-NetRoute -InterfaceAlias '"+TunnelInterfaceName+"' | Remove-NetRoute -Confirm:$false;" +
            string.Join("", endpoints.Select(endpoint => "Get-NetRoute -DestinationPrefix '" +
                                                         endpoint + "/32' | Remove-NetRoute -Confirm:$false;")) +
            "$remaining=@();$remaining+=@(Get-NetRoute -InterfaceAlias '"+TunnelInterfaceName+"');" +
            string.Join("", endpoints.Select(endpoint => "$remaining+=@(Get-NetRoute -DestinationPrefix '" +
                                                         endpoint + "/32');")) +
            "if($remaining.Count -gt 0){exit 3};exit 0");
    }

    /// <summary>
    /// For each endpoint, takes the lowest-metric route Find-NetRoute returns and replaces any
    /// existing /32 with one through the same interface and next hop at metric 1, in the
    /// non-persistent ActiveStore. Finally it prints the alias of the lowest-metric IPv4 default
    /// route that has a real next hop and is not the tunnel adapter. With ErrorActionPreference set
    /// to Stop, any failure gives a non-zero exit.
    /// </summary>
    private static string AddEndpointBypass(IReadOnlyList<string> endpoints)
    {
        return RunPowerShell(
            "$ErrorActionPreference='Stop';" +
            string.Join("", endpoints.Select(endpoint =>
                "$d=Find-NetRoute -RemoteIPAddress '" + endpoint +
                "' | Sort-Object RouteMetric | Select-Object -First 1;" +
                "if(-not $d){throw 'No physical route found'};" +
                "Get-NetRoute -DestinationPrefix '" + endpoint + "/32' -ErrorAction SilentlyContinue | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue;" +
                "New-NetRoute -DestinationPrefix '" + endpoint +
                "/32' -InterfaceIndex $d.InterfaceIndex -NextHop $d.NextHop -RouteMetric 1 -PolicyStore ActiveStore | Out-Null;")) +
            "$d=Get-NetRoute -AddressFamily IPv4 -DestinationPrefix '0.0.0.0/0' | Where-Object {$_.NextHop -ne '0.0.0.0' -and $_.InterfaceAlias -ne '"+TunnelInterfaceName+"'} | Sort-Object RouteMetric | Select-Object -First 1;" +
            "if(-not $d){throw 'No physical default route found'};$d.InterfaceAlias").Trim();
    }

    private static string[] ValidateEndpoints(IReadOnlyList<string>? values)
    {
        var endpoints = (values ?? Array.Empty<string>())
            .Select(value =>
            {
                if (!IPAddress.TryParse(value, out var address) ||
                    address.AddressFamily != AddressFamily.InterNetwork)
                {
                    throw new InvalidDataException("Tunnel endpoints must be IPv4 addresses");
                }
                return address.ToString();
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (endpoints.Length > 16)
        {
            throw new InvalidDataException("InvalidNodeAddress");
        }
        return endpoints;
    }

    private static string RunPowerShell(string script)
    {
        using var process = Process.Start(new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", script }
        }) ?? throw new InvalidOperationException("PowerShell could not start");
        // Both streams are read asynchronously before waiting, so a full output pipe cannot stall
        // the script.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // Allows 15 seconds. On timeout the process tree is killed and TimeoutException is thrown.
        // A non-zero exit throws with the trimmed standard error; otherwise standard output is
        // returned.
        process.WaitForExit(15000);
        if (!process.HasExited)
        {
            process.Kill(true);
            throw new TimeoutException("Network route operation timed out");
        }
        var standardOutput = output.GetAwaiter().GetResult();
        var standardError = error.GetAwaiter().GetResult();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("Network route operation failed: " +
                                                standardError.Trim());
        }
        return standardOutput;
    }

    /// <summary>
    /// Replaces the directory's ACL rather than adding to it. Inheritance from the parent is cut
    /// and inherited rules are dropped, leaving full control for LocalSystem and Administrators
    /// only, inherited by subfolders and files.
    /// </summary>
    private void EnsurePrivateDataDirectory()
    {
        Directory.CreateDirectory(dataDirectory);
        var security = new DirectorySecurity();
        const InheritanceFlags inheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            FileSystemRights.FullControl,
            inheritance,
            PropagationFlags.None,
            AccessControlType.Allow));
        new DirectoryInfo(dataDirectory).SetAccessControl(security);
    }

    /// <summary>
    /// Returns the group's current selection from its "now" field. A non-success status throws
    /// HttpRequestException, and a null value throws InvalidDataException.
    /// </summary>
    private static async Task<string> GetProxyValueAsync(
        HttpClient client,
        string group,
        CancellationToken token
    )
    {
        using var response = await client.GetAsync("/proxies/" + group, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        return document.RootElement.GetProperty("now").GetString() ??
               throw new InvalidDataException("InvalidRoutingRules");
    }

    /// <summary>
    /// Switches a group with a PUT of {"name": value}. The call succeeds only on 204 and when a
    /// fresh read shows the new value.
    /// </summary>
    private static async Task SelectProxyValueAsync(
        HttpClient client,
        string group,
        string value,
        CancellationToken token
    )
    {
        using var content = new StringContent(
            JsonSerializer.Serialize(new { name = value }),
            Encoding.UTF8,
            "application/json");
        using var response = await client.PutAsync("/proxies/" + group, content, token);
        if (response.StatusCode != HttpStatusCode.NoContent ||
            await GetProxyValueAsync(client, group, token) != value)
        {
            throw new InvalidDataException("InvalidRoutingRules");
        }
    }

    /// <summary>
    /// Returns the IDs of connections whose chains contain some group name together with its paired
    /// value. A null connections array yields an empty list.
    /// </summary>
    private static async Task<List<string>> ClaimConnectionsAsync(
        HttpClient client,
        IReadOnlyDictionary<string, string> routes,
        CancellationToken token
    )
    {
        const int MaximumConnections = 512;
        using var response = await client.GetAsync("/connections", token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var connections = document.RootElement.GetProperty("connections");
        var result = new List<string>();
        if (connections.ValueKind == JsonValueKind.Null)
        {
            return result;
        }
        foreach (var item in connections.EnumerateArray())
        {
            var chains = item.GetProperty("chains").EnumerateArray()
                .Select(value => value.GetString()).ToArray();
            if (!routes.Any(pair => chains.Contains(pair.Key) && chains.Contains(pair.Value)))
            {
                continue;
            }
            var id = item.GetProperty("id").GetString();
            // Each ID must round-trip as a lowercase hyphenated GUID before it is appended to a
            // URL path; an uppercase ID fails that round trip. A 513th match throws, so at most
            // 512 IDs are returned.
            if (!Guid.TryParseExact(id, "D", out var guid) ||
                guid.ToString("D") != id ||
                result.Count >= MaximumConnections)
            {
                throw new InvalidDataException("InvalidRoutingRules");
            }
            result.Add(id);
        }
        return result;
    }
}
