/*
 * Describes the host's network uplink in three ways: it picks an IPv4 address and the physical
 * adapter that carries traffic toward it, builds a sorted identity string of the active uplinks,
 * and hashes the gateways of one physical adapter through RoutingSettingsStore.HashNetworkId. The
 * first FindLatencyRoute reads adapter facts from the live system and asks the Windows routing
 * table which interface serves an address. It then passes both to the second overload, which holds
 * the whole selection logic.
 */
namespace Torvero.App.Services;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

public static class NetworkIdentity
{
    /// <summary>
    /// GetBestInterface returns 0 on success and writes the index of the interface that the routing
    /// table picks for the destination.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern uint GetBestInterface(uint destination, out uint interfaceIndex);

    internal static (IPAddress Address, string Interface)? FindLatencyRoute(
        IEnumerable<IPAddress> addresses,
        IPAddress? connectedEndpoint,
        bool tunConnected)
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(item =>
                item.OperationalStatus == OperationalStatus.Up &&
                item.Supports(NetworkInterfaceComponent.IPv4))
            .Select(item =>
            {
                var properties = item.GetIPProperties();
                // The adapter with this exact name, compared ignoring case, counts as the tunnel
                // and is never treated as physical.
                var tun = string.Equals(item.Name, "TaTa AnyTLS Tunnel", StringComparison.OrdinalIgnoreCase);
                // Physical means an Ethernet or Wi-Fi adapter whose description contains none of
                // these virtual-adapter words.
                var physical = !tun &&
                    item.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 &&
                    !new[] { "virtual", "vpn", "tun", "tap", "wireguard", "hyper-v" }.Any(name =>
                        item.Description.Contains(name, StringComparison.OrdinalIgnoreCase));
                return (
                    item.Name,
                    properties.GetIPv4Properties().Index,
                    physical,
                    tun,
                    properties.GatewayAddresses.Any(gateway =>
                        gateway.Address.AddressFamily == AddressFamily.InterNetwork &&
                        !gateway.Address.Equals(IPAddress.Any)));
            })
            .ToArray();
        return FindLatencyRoute(addresses, connectedEndpoint, tunConnected, adapters, address =>
        {
            // The bytes keep network order in memory, which is the layout the call expects. Any
            // nonzero error becomes null, meaning no route.
            var error = GetBestInterface(BitConverter.ToUInt32(address.GetAddressBytes(), 0), out var index);
            return error == 0 ? (int?)index : null;
        });
    }

    internal static (IPAddress Address, string Interface)? FindLatencyRoute(
        IEnumerable<IPAddress> addresses,
        IPAddress? connectedEndpoint,
        bool tunConnected,
        IReadOnlyList<(string Name, int Index, bool Physical, bool Tun, bool Gateway)> adapters,
        Func<IPAddress, int?> findInterface)
    {
        var physical = adapters.Where(item => item.Physical).ToArray();
        IPAddress? tunAddress = null;
        foreach (var address in addresses.Where(value => value.AddressFamily == AddressFamily.InterNetwork).Distinct())
        {
            var bytes = address.GetAddressBytes();
            if (bytes is not { Length: 4 } || bytes[0] != 198 || bytes[1] is < 18 or > 19)
            {
                var index = findInterface(address);
                // When the lookup gives null, no index matches it, so the default tuple with a
                // null Name comes back.
                var match = physical.FirstOrDefault(item => item.Index == index);
                // After duplicates are removed, the first address in input order that routes
                // through a physical adapter wins at once.
                if (match.Name is not null)
                    return (address, match.Name);

                // Otherwise, when the tunnel is up, the first address that routes through the
                // tunnel is kept for the fallback below.
                if (tunConnected && tunAddress is null && adapters.Any(item => item.Tun && item.Index == index))
                    tunAddress = address;
            }
        }

        if (tunAddress is null)
            return null;
        // A tunnel address takes as its uplink whichever physical adapter carries the route to the
        // connected endpoint.
        var active = connectedEndpoint is null
            ? null
            : findInterface(connectedEndpoint);
        var route = physical.FirstOrDefault(item => item.Index == active);
        if (route.Name is not null)
            return (tunAddress, route.Name);

        // As a last resort, a physical adapter is named only if it is the only one with a gateway.
        // Take(2) is enough to tell one adapter from several.
        var gateway = physical.Where(item => item.Gateway).Take(2).ToArray();
        return gateway.Length == 1 ? (tunAddress, gateway[0].Name) : null;
    }

    internal static string? CurrentUplink()
    {
        try
        {
            List<string> identities = [];
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel ||
                    adapter.Name.Equals("TaTa AnyTLS Tunnel", StringComparison.OrdinalIgnoreCase))
                    continue;

                var properties = adapter.GetIPProperties();
                var gateways = properties.GatewayAddresses.Select(item => item.Address.ToString()).Order(StringComparer.Ordinal).ToArray();
                // Adapters without a gateway still count when they are point-to-point PPP or WWAN
                // links.
                if (gateways.Length == 0 &&
                    adapter.NetworkInterfaceType is not (NetworkInterfaceType.Ppp or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2))
                    continue;

                var addresses = properties.UnicastAddresses
                    .Where(item => item.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(item => item.Address.ToString())
                    .Order(StringComparer.Ordinal);
                identities.Add($"{adapter.Id}:{string.Join(',', gateways)}:{string.Join(',', addresses)}");
            }

            // Sorting the entries ordinally makes the result independent of the order in which
            // adapters are enumerated.
            return identities.Count == 0 ? null : string.Join("|", identities.Order(StringComparer.Ordinal));
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    public static string? CurrentHash()
    {
        // Picks the Ethernet or Wi-Fi adapter with at least one gateway whose name sorts first
        // ordinally, formatted as "Name:gw1,gw2". Null is returned when there is none.
        var gateway = NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == OperationalStatus.Up &&
                item.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Where(item => item.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 &&
                !new[] { "vpn", "wintun", "wireguard", "tap-windows", "clash", "loopback" }.Any(name =>
                    item.Description.Contains(name, StringComparison.OrdinalIgnoreCase)))
            .Select(item => new
            {
                item.Name,
                Gateways = item.GetIPProperties().GatewayAddresses
                    .Select(address => address.Address.ToString())
                    .Order()
                    .ToArray()
            })
            .Where(item => item.Gateways.Length > 0)
            .OrderBy(item => item.Name, StringComparer.Ordinal)
            .Select(item => $"{item.Name}:{string.Join(',', item.Gateways)}")
            .FirstOrDefault();
        return string.IsNullOrWhiteSpace(gateway) ? null : RoutingSettingsStore.HashNetworkId(gateway);
    }
}
