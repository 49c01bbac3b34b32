using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;

namespace Torvero;

/// <summary>
/// What the client and the service both need to know about the bundled mihomo core: which server
/// names need the node CA, what the installed core can do, and the active latency through a running
/// core's controller. Shared by link, so it uses only BCL types.
/// </summary>
internal static class MihomoDelay
{
    private const string Unavailable = "AnyTLSShadowTLSUnavailable";
    private const string DelayUrl = "https://cp.cloudflare.com/generate_204";
    /// <summary>
    /// The controller reads the timeout as a 16-bit number, and it must end before the caller's
    /// 7 s HttpClient timeout, so 5000 ms.
    /// </summary>
    private const int DelayTimeoutMilliseconds = 5000;

    /// <summary>
    /// Server names under a listed suffix carry a certificate from the node CA and need a core with
    /// at least that node-CA version. For example "a1.ca.nodes.tunnelhost.example" needs version 1.
    /// </summary>
    private static readonly (string Suffix, int Version)[] NodeCAHosts = [(".ca.nodes.tunnelhost.example", 1)];

    /// <summary>
    /// The mihomo proxy types that are built-in outbounds rather than a node, for example DIRECT.
    /// </summary>
    private static readonly HashSet<string> BuiltInTypes =
        new(["Direct", "Reject", "RejectDrop", "Pass", "Compatible", "Dns"], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True exactly when NodeCAMinVersion is above 0, for example false for "a1.nodes.tunnelhost.example".
    /// </summary>
    public static bool IsNodeCAHost(string? serverName) => NodeCAMinVersion(serverName) > 0;

    /// <summary>
    /// Matches the DNS name case-insensitively and ignores a trailing dot; a blank name or an IP
    /// literal gives 0, for example "A1.CA.Nodes.TunnelHost.Example." gives 1 and "192.0.2.1" gives 0.
    /// </summary>
    public static int NodeCAMinVersion(string? serverName)
    {
        var host = serverName?.TrimEnd('.');
        if (string.IsNullOrWhiteSpace(host) || IPAddress.TryParse(host, out _))
        {
            return 0;
        }
        foreach (var (suffix, version) in NodeCAHosts)
        {
            if (host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                return version;
            }
        }
        return 0;
    }

    /// <summary>
    /// Runs "core -v" and reads the capabilities the core prints: the tag "anytls-shadowtls"
    /// (ShadowTLS outer options and SPKI pins) is required, and a tag "node-ca-vN" gives the
    /// node-CA version returned, 0 without one. For example "Mihomo Meta v1.19.2 windows amd64" with
    /// "Use tags: with_gvisor,anytls-shadowtls,node-ca-v1" returns 1. A missing core, a run that
    /// fails or takes over 5 s, no ShadowTLS tag, or a version below minimumVersion throws
    /// InvalidOperationException("AnyTLSShadowTLSUnavailable"); only the caller's token cancels.
    /// </summary>
    public static async Task<int> RequireShadowTlsCoreAsync(
        string mihomoPath,
        CancellationToken cancellationToken,
        int minimumVersion = 0)
    {
        if (!File.Exists(mihomoPath))
        {
            throw new InvalidOperationException(Unavailable);
        }
        var info = new ProcessStartInfo(mihomoPath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(mihomoPath)) ?? ""
        };
        info.ArgumentList.Add("-v");
        Process process;
        try
        {
            process = Process.Start(info) ?? throw new InvalidOperationException(Unavailable);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException)
        {
            throw new InvalidOperationException(Unavailable, exception);
        }
        string output;
        using (process)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            try
            {
                process.StandardInput.Close();
                var reading = process.StandardOutput.ReadToEndAsync(deadline.Token);
                await process.WaitForExitAsync(deadline.Token);
                output = await reading;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    process.Kill(true);
                }
                catch (InvalidOperationException)
                {
                }
                cancellationToken.ThrowIfCancellationRequested();
                throw new InvalidOperationException(Unavailable);
            }
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(Unavailable);
            }
        }
        var tags = output.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var version = tags
            .Select(tag => tag.StartsWith("node-ca-v", StringComparison.OrdinalIgnoreCase) &&
                           int.TryParse(tag.AsSpan(9), out var level) ? level : 0)
            .DefaultIfEmpty(0)
            .Max();
        if (!tags.Contains("anytls-shadowtls", StringComparer.OrdinalIgnoreCase) || version < minimumVersion)
        {
            throw new InvalidOperationException(Unavailable);
        }
        return version;
    }

    /// <summary>
    /// Measures, through the controller of a running core, the delay of its node: the one proxy
    /// that is neither a group (it has no "all" list) nor a built-in outbound, for example "node-1"
    /// beside DIRECT, GLOBAL and anytls-routing. The core times a request to an HTTPS 204 page; a
    /// timed-out or failed test (504, 503 or a delay of 0) gives null, and a reply of another shape
    /// throws JsonException or HttpRequestException.
    /// </summary>
    public static async Task<long?> MeasureAsync(HttpClient controller, CancellationToken cancellationToken)
    {
        string? node = null;
        using (var response = await controller.GetAsync("/proxies", cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("proxies", out var proxies) ||
                proxies.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("The controller listed no proxies");
            }
            foreach (var proxy in proxies.EnumerateObject())
            {
                if (proxy.Value.ValueKind == JsonValueKind.Object &&
                    !proxy.Value.TryGetProperty("all", out _) &&
                    proxy.Value.TryGetProperty("type", out var type) &&
                    type.ValueKind == JsonValueKind.String &&
                    !BuiltInTypes.Contains(type.GetString()!))
                {
                    node = proxy.Name;
                    break;
                }
            }
        }
        if (node is null)
        {
            throw new JsonException("The controller listed no node");
        }
        using var delay = await controller.GetAsync(
            $"/proxies/{Uri.EscapeDataString(node)}/delay?timeout={DelayTimeoutMilliseconds}" +
            $"&url={Uri.EscapeDataString(DelayUrl)}&expected=204",
            cancellationToken);
        if (delay.StatusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout)
        {
            return null;
        }
        delay.EnsureSuccessStatusCode();
        using var result = JsonDocument.Parse(await delay.Content.ReadAsStringAsync(cancellationToken));
        if (result.RootElement.ValueKind != JsonValueKind.Object ||
            !result.RootElement.TryGetProperty("delay", out var value) ||
            value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out var milliseconds) ||
            milliseconds < 0)
        {
            throw new JsonException("The controller gave no delay");
        }
        return milliseconds > 0 ? milliseconds : null;
    }
}
