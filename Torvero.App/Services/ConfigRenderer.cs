using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Torvero.App.Models;

namespace Torvero.App.Services;

/// <summary>
/// Turns a tunnel profile into the configs the cores run: the envelope the service's connect
/// takes, and a one-node config for a user-mode latency probe.
/// </summary>
public sealed class ConfigRenderer
{
    private const string NodeName = "proxy-node";
    private const string TunnelInterfaceName = "TaTa AnyTLS Tunnel";

    /// <summary>
    /// The envelope for TunnelServiceClient.ConnectAsync: protocol, schemaVersion 2, socksPort,
    /// routingMode and connectionMode from routing, and mihomoConfig/xrayConfig as JSON strings.
    /// The node, TLS pins, DNS resolvers and TUN size come from profile, exclusions and modes from
    /// routing; credential is the node password. The mihomo groups start on the selections the
    /// service's mode switch expects: exclude puts anytls-routing on domestic-direct and
    /// anytls-exclusions on DIRECT, global puts both on GLOBAL. A "direct" mode is passed through
    /// and refused by the service, so the caller decides before rendering. Example:
    /// {"protocol":"anytls","schemaVersion":2,"socksPort":53001,"routingMode":"exclude",
    /// "connectionMode":"tun","mihomoConfig":"{…}","xrayConfig":"{…}"}.
    /// </summary>
    public string Render(TunnelProfile profile, string credential, RoutingSettings routing)
    {
        var ports = FreeLoopbackPorts(2);
        var tun = routing.ConnectionMode == "tun";
        var dns = new JsonObject
        {
            ["enable"] = true,
            ["ipv6"] = profile.Tun.Ipv6Enabled,
            ["nameserver"] = new JsonArray(profile.Dns.Resolvers.Select(value => (JsonNode?)value).ToArray())
        };
        // Only the TUN path sends DNS to mihomo, through the tunnel's resolver 10.89.0.2.
        if (tun) dns["listen"] = $"127.0.0.1:{ports[1]}";
        var exclude = routing.Mode == "exclude";
        var rules = new JsonArray();
        foreach (var domain in routing.ExcludedDomains)
            rules.Add($"DOMAIN-SUFFIX,{domain.Trim().TrimStart('*').TrimStart('.')},anytls-exclusions");
        foreach (var cidr in routing.ExcludedCidrs)
            rules.Add($"{(cidr.Contains(':') ? "IP-CIDR6" : "IP-CIDR")},{cidr.Trim()},anytls-exclusions,no-resolve");
        if (routing.AllowLan)
            foreach (var cidr in new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "169.254.0.0/16" })
                rules.Add($"IP-CIDR,{cidr},DIRECT,no-resolve");
        rules.Add("DOMAIN-SUFFIX,cn,anytls-routing");
        rules.Add("MATCH,GLOBAL");
        var mihomo = CoreConfig(profile, credential, profile.Server.Address, ports[0]);
        mihomo["dns"] = dns;
        mihomo["proxy-groups"] = new JsonArray(
            Group("GLOBAL", NodeName),
            Group("domestic-direct", "DIRECT"),
            Group("anytls-routing", exclude ? ["domestic-direct", "GLOBAL"] : ["GLOBAL", "domestic-direct"]),
            Group("anytls-exclusions", exclude ? ["DIRECT", "GLOBAL"] : ["GLOBAL", "DIRECT"]));
        mihomo["rules"] = rules;
        return new JsonObject
        {
            ["protocol"] = profile.EffectiveTransportProtocol,
            ["schemaVersion"] = 2,
            ["socksPort"] = ports[0],
            ["routingMode"] = routing.Mode,
            ["connectionMode"] = routing.ConnectionMode,
            ["mihomoConfig"] = mihomo.ToJsonString(),
            ["xrayConfig"] = tun ? XrayConfig(profile, ports[0], ports[1]) : "{}"
        }.ToJsonString();
    }

    /// <summary>
    /// Latency in ms to one node, measured by a user-mode core (AppPaths.MihomoPath) that dials
    /// target, the node's address already resolved, out of the physical adapter interfaceName, so
    /// the probe never rides a running tunnel. The core is killed when the measurement ends or the
    /// token is cancelled; null when the core answered without a delay.
    /// </summary>
    public async Task<long?> MeasureLatencyAsync(TunnelProfile candidate, string credential, IPAddress target,
        string interfaceName, CancellationToken token)
    {
        var ports = FreeLoopbackPorts(2);
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var config = CoreConfig(candidate, credential, target.ToString(), ports[0]);
        config["interface-name"] = interfaceName;
        config["external-controller"] = $"127.0.0.1:{ports[1]}";
        config["secret"] = secret;
        config["unified-delay"] = true;
        config["proxy-groups"] = new JsonArray(Group("GLOBAL", NodeName));
        config["rules"] = new JsonArray("MATCH,GLOBAL");
        var start = new ProcessStartInfo(AppPaths.MihomoPath)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(AppPaths.MihomoPath)!
        };
        start.ArgumentList.Add("-f");
        start.ArgumentList.Add("-");
        using var core = Process.Start(start) ?? throw new InvalidOperationException("LatencyUnavailable");
        try
        {
            // The config holds the controller secret, so it goes over stdin and never to disk.
            await core.StandardInput.WriteAsync(config.ToJsonString().AsMemory(), token);
            core.StandardInput.Close();
            await WaitForControllerAsync(ports[1], core, token);
            using var controller = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false })
            {
                BaseAddress = new Uri($"http://127.0.0.1:{ports[1]}"),
                Timeout = TimeSpan.FromSeconds(7),
                MaxResponseContentBufferSize = 2L * 1024 * 1024
            };
            controller.DefaultRequestHeaders.Authorization = new("Bearer", secret);
            return await MihomoDelay.MeasureAsync(controller, token);
        }
        finally
        {
            if (!core.HasExited)
            {
                core.Kill(true);
                await core.WaitForExitAsync(CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// The loopback-only core settings and the node as the service checks them: mixed port on
    /// 127.0.0.1, no LAN, mihomo's own TUN off, and no extra trusted certificates.
    /// </summary>
    private static JsonObject CoreConfig(TunnelProfile profile, string credential, string server, int mixedPort) => new()
    {
        ["mixed-port"] = mixedPort,
        ["bind-address"] = "127.0.0.1",
        ["allow-lan"] = false,
        ["mode"] = "rule",
        ["log-level"] = "warning",
        ["ipv6"] = profile.Tun.Ipv6Enabled,
        ["tun"] = new JsonObject { ["enable"] = false },
        ["tls"] = new JsonObject { ["custom-certifactes"] = new JsonArray() },
        ["proxies"] = new JsonArray(Node(profile, credential, server))
    };

    /// <summary>
    /// The first hop is the ShadowTLS listener when the profile has one, else the server's port.
    /// anytls: sni, certificate checks on, the SPKI pins, ShadowTLS as the outer layer and the node
    /// CA only for a node-CA host. ss: aes-128-gcm inside shadow-tls v3 with UDP over TCP v2.
    /// </summary>
    private static JsonObject Node(TunnelProfile profile, string credential, string server)
    {
        var shadow = profile.ShadowTLS;
        var protocol = profile.EffectiveTransportProtocol;
        var node = new JsonObject
        {
            ["name"] = NodeName,
            ["type"] = protocol,
            ["server"] = server,
            ["port"] = shadow?.Port ?? profile.Server.Port,
            ["password"] = credential,
            ["udp"] = true
        };
        if (protocol == "ss")
        {
            node["cipher"] = "aes-128-gcm";
            node["udp-over-tcp"] = true;
            node["udp-over-tcp-version"] = 2;
            node["plugin"] = "shadow-tls";
            if (shadow is not null)
                node["plugin-opts"] = new JsonObject
                {
                    ["host"] = shadow.ServerName,
                    ["password"] = shadow.Credential,
                    ["version"] = 3,
                    ["skip-cert-verify"] = false
                };
            return node;
        }
        node["sni"] = profile.Server.ServerName;
        node["skip-cert-verify"] = false;
        node["spki-pins"] = new JsonArray(profile.Tls.Pins.Select(value => (JsonNode?)value).ToArray());
        if (shadow is not null)
            node["shadow-tls-outer-opts"] = new JsonObject { ["sni"] = shadow.ServerName, ["password"] = shadow.Credential };
        if (profile.UsesNodeCA) node["inner-ca-pem"] = profile.Tls.TrustCertificate;
        return node;
    }

    private static JsonObject Group(string name, params string[] members) => new()
    {
        ["name"] = name,
        ["type"] = "select",
        ["proxies"] = new JsonArray(members.Select(value => (JsonNode?)value).ToArray())
    };

    /// <summary>
    /// The TUN adapter the service waits for: "TaTa AnyTLS Tunnel" at 10.89.0.1 with IPv4 and IPv6
    /// default routes and DNS 10.89.0.2. Traffic goes to mihomo's mixed port and DNS for 10.89.0.2
    /// to mihomo's DNS listener.
    /// </summary>
    private static string XrayConfig(TunnelProfile profile, int socksPort, int dnsPort) => new JsonObject
    {
        ["log"] = new JsonObject { ["loglevel"] = "warning" },
        ["inbounds"] = new JsonArray(new JsonObject
        {
            ["tag"] = "tunnel",
            ["protocol"] = "tun",
            ["settings"] = new JsonObject
            {
                ["name"] = TunnelInterfaceName,
                ["mtu"] = profile.Tun.Mtu,
                ["gateway"] = new JsonArray("10.89.0.1/30", "fd89::1/126"),
                ["dns"] = new JsonArray("10.89.0.2"),
                ["autoSystemRoutingTable"] = new JsonArray("0.0.0.0/0", "::/0")
            },
            ["sniffing"] = new JsonObject { ["enabled"] = true, ["destOverride"] = new JsonArray("http", "tls", "quic") }
        }),
        ["outbounds"] = new JsonArray(
            new JsonObject
            {
                ["tag"] = "mihomo",
                ["protocol"] = "socks",
                ["settings"] = new JsonObject
                {
                    ["servers"] = new JsonArray(new JsonObject { ["address"] = "127.0.0.1", ["port"] = socksPort })
                }
            },
            new JsonObject
            {
                ["tag"] = "tunnel-dns",
                ["protocol"] = "freedom",
                ["settings"] = new JsonObject { ["redirect"] = $"127.0.0.1:{dnsPort}" }
            }),
        ["routing"] = new JsonObject
        {
            ["rules"] = new JsonArray(new JsonObject
            {
                ["type"] = "field",
                ["ip"] = new JsonArray("10.89.0.2"),
                ["port"] = "53",
                ["outboundTag"] = "tunnel-dns"
            })
        }
    }.ToJsonString();

    /// <summary>
    /// Distinct ports the OS hands out on 127.0.0.1 (always above 1023), released for the core to
    /// bind.
    /// </summary>
    private static int[] FreeLoopbackPorts(int count)
    {
        var listeners = Enumerable.Range(0, count).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToArray();
        foreach (var listener in listeners) listener.Start();
        var ports = listeners.Select(listener => ((IPEndPoint)listener.LocalEndpoint).Port).ToArray();
        foreach (var listener in listeners) listener.Stop();
        return ports;
    }

    /// <summary>
    /// Polls the controller port every 50 ms for up to 8 s; a core that exits first fails at once.
    /// </summary>
    private static async Task WaitForControllerAsync(int port, Process core, CancellationToken token)
    {
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            if (core.HasExited) throw new InvalidOperationException("LatencyUnavailable");
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port, token);
                return;
            }
            catch (SocketException)
            {
                await Task.Delay(50, token);
            }
        }
        throw new InvalidOperationException("LatencyUnavailable");
    }
}
