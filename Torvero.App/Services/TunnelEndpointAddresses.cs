/*
 * Turns host names into IPv4 address lists. CreateDnsQuery builds a single-question A query, and
 * ReadDnsResponse checks a reply against that query and extracts its A records. The two resolvers
 * send the query either as DNS over HTTPS or as length-prefixed DNS over TCP from a chosen local
 * address. CreateControlHandler builds an HTTP handler whose connections can reach only the
 * control plane host and port, using pinned or freshly resolved IPv4 addresses. ResolveAsync and
 * Combine merge node and control plane addresses into one deduplicated list.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Torvero.App.Services;

public static class TunnelEndpointAddresses
{
    // RFC 1035 A-record query (QTYPE A, QCLASS IN).
    internal static byte[] CreateDnsQuery(string host)
    {
        // 253 characters is the longest textual DNS name. IP literals and other non-DNS host forms
        // are refused before any byte is written.
        if (host.Length > 253 || Uri.CheckHostName(host) != UriHostNameType.Dns)
            throw new InvalidDataException("InvalidNodeAddress");
        using MemoryStream query = new MemoryStream();
        byte[] header = new byte[12];
        // The two random bytes are the query ID, which ReadDnsResponse requires the reply to echo.
        // Byte 2 = 0x01 sets Recursion Desired, and byte 5 = 1 makes the question count one.
        RandomNumberGenerator.Fill(header.AsSpan(0, 2));
        header[2] = 0x01;
        header[5] = 0x01;
        query.Write(header);
        foreach (string label in host.Split('.'))
        {
            // Each label is written as a length byte followed by its ASCII text, so "a.example"
            // becomes 1 'a' 7 'example'. An empty label from a trailing or doubled dot fails the
            // length check.
            if (label.Length is < 1 or > 63 || label.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
                throw new InvalidDataException("InvalidNodeAddress");
            query.WriteByte((byte)label.Length);
            query.Write(Encoding.ASCII.GetBytes(label));
        }
        // A zero-length root label ends the name, followed by QTYPE 1 (A) and QCLASS 1 (IN), both
        // big-endian.
        query.Write(new byte[] { 0, 0, 1, 0, 1 });
        return query.ToArray();
    }

    internal static IPAddress[] ReadDnsResponse(byte[] query, byte[] response)
    {
        // The reply must echo the ID, have QR set, opcode 0 and TC clear, with AA and RD masked
        // out. It must also have RCODE 0, exactly one question, and a question section
        // byte-identical to the query's.
        if (response.Length < query.Length || response.Length > 65535 ||
            !response.AsSpan(0, 2).SequenceEqual(query.AsSpan(0, 2)) || (response[2] & 0xFA) != 0x80 ||
            (response[3] & 0x0F) != 0 || response[4] != 0 || response[5] != 1 ||
            !response.AsSpan(12, query.Length - 12).SequenceEqual(query.AsSpan(12)))
            throw new InvalidDataException("InvalidDnsResponse");
        ushort answers = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(6, 2));
        int position = query.Length;
        var addresses = new List<IPAddress>();
        for (int answer = 0; answer < answers; answer++)
        {
            if (position >= response.Length) throw new InvalidDataException("InvalidDnsResponse");
            // Owner names are skipped, not decoded. A zero byte ends the name. A byte with its top
            // two bits set starts a two-byte compression pointer whose offset is only
            // range-checked, e.g. C0 0C points at offset 12.
            byte labelLength = response[position++];
            if (labelLength == 0) { }
            else if ((labelLength & 0xC0) == 0xC0)
            {
                if (position >= response.Length || ((labelLength & 0x3F) << 8 | response[position++]) >= response.Length)
                    throw new InvalidDataException("InvalidDnsResponse");
            }
            else
            {
                // A plain label is skipped, and the counter is stepped back so the same answer
                // continues with its next label. This covers names made of labels that end in a
                // pointer.
                if (labelLength > 63 || position + labelLength >= response.Length)
                    throw new InvalidDataException("InvalidDnsResponse");
                position += labelLength;
                answer--;
                continue;
            }
            // The fixed record fields are TYPE, CLASS, a four-byte TTL that is never read, and
            // RDLENGTH.
            if (position + 10 > response.Length) throw new InvalidDataException("InvalidDnsResponse");
            ushort type = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(position, 2));
            ushort answerClass = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(position + 2, 2));
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(position + 8, 2));
            position += 10;
            if (position + length > response.Length) throw new InvalidDataException("InvalidDnsResponse");
            // Only IN A records with four data bytes are kept. CNAME and other records are stepped
            // over by their RDLENGTH.
            if (type == 1 && answerClass == 1 && length == 4)
                addresses.Add(new IPAddress(response.AsSpan(position, 4)));
            position += length;
        }
        // The limit of 16 is checked before duplicates are removed.
        if (addresses.Count == 0 || addresses.Count > 16) throw new InvalidDataException("InvalidDnsResponse");
        return addresses.Distinct().ToArray();
    }

    // Bootstrap DoH bypasses the system resolver.
    public static async Task<IPAddress[]> ResolveEncryptedAsync(string host, CancellationToken cancellationToken)
    {
        if (IPAddress.TryParse(host, out IPAddress? literal)) return new[] { literal };
        byte[] query = CreateDnsQuery(host);
        using HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });
        client.Timeout = TimeSpan.FromSeconds(5);
        client.MaxResponseContentBufferSize = 65535;
        using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "https://223.5.5.5/dns-query") { Content = new ByteArrayContent(query) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
        using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A body that is not a DNS message, such as an error page returned with a success status,
        // is rejected before parsing.
        if (response.Content.Headers.ContentType?.MediaType != "application/dns-message")
            throw new InvalidDataException("InvalidDnsResponse");
        return ReadDnsResponse(query, await response.Content.ReadAsByteArrayAsync(cancellationToken));
    }

    // DNS over TCP, bound to the given local IPv4 address.
    internal static async Task<IPAddress[]> ResolveThroughTunnelAsync(
        string host,
        IPAddress localAddress,
        IPEndPoint dnsEndpoint,
        CancellationToken cancellationToken)
    {
        byte[] query = CreateDnsQuery(host);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // Binding port 0 on localAddress takes an ephemeral port and makes the connection leave
        // from that address.
        socket.Bind(new IPEndPoint(localAddress, 0));
        await socket.ConnectAsync(dnsEndpoint, cancellationToken);
        using var stream = new NetworkStream(socket);
        byte[] request = new byte[query.Length + 2];
        // DNS over TCP prefixes each message with its two-byte big-endian length. The checked cast
        // throws instead of wrapping an over-long length.
        BinaryPrimitives.WriteUInt16BigEndian(request, checked((ushort)query.Length));
        query.CopyTo(request, 2);
        await stream.WriteAsync(request, cancellationToken);
        byte[] length = new byte[2];
        await stream.ReadExactlyAsync(length, cancellationToken);
        // The reply is read exactly to its prefixed length, and ReadExactlyAsync throws if the
        // stream ends early.
        byte[] response = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
        await stream.ReadExactlyAsync(response, cancellationToken);
        return ReadDnsResponse(query, response);
    }

    // Connects only to the control plane origin, over IPv4, preferring pinned addresses.
    public static SocketsHttpHandler CreateControlHandler(
        Uri origin,
        IReadOnlyList<IPAddress> addresses,
        RemoteCertificateValidationCallback validateCertificate,
        IPAddress? localAddress = null,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
    {
        resolve ??= Dns.GetHostAddressesAsync;
        IPAddress[] pinned = addresses.Where(static address =>
            address.AddressFamily == AddressFamily.InterNetwork).Distinct().ToArray();
        // An empty list means resolving at connect time. A non-empty list with no IPv4 entry fails
        // here instead of falling back to DNS.
        if (addresses.Count > 0 && pinned.Length == 0)
            throw new InvalidOperationException("ControlPlaneUnavailable");
        return new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            MaxConnectionsPerServer = 4,
            SslOptions = new SslClientAuthenticationOptions
            {
                // TLS identity is still mandatory.
                RemoteCertificateValidationCallback = validateCertificate
            },
            ConnectCallback = async (context, cancellationToken) =>
            {
                // A request aimed at any other host or port fails, so the handler cannot reach
                // other servers.
                if (!context.DnsEndPoint.Host.Equals(origin.Host, StringComparison.OrdinalIgnoreCase) ||
                    context.DnsEndPoint.Port != origin.Port)
                    throw new InvalidOperationException("ControlPlaneUnavailable");
                // Without pins, each new connection resolves the origin afresh through resolve,
                // which defaults to the system resolver.
                IPAddress[] targets = pinned.Length > 0
                    ? pinned
                    : (await resolve(origin.Host, cancellationToken))
                        .Where(static address => address.AddressFamily == AddressFamily.InterNetwork)
                        .ToArray();
                // Targets are tried in order. The first successful connect wins, and the returned
                // stream owns the socket.
                Exception? lastError = null;
                foreach (IPAddress target in targets)
                {
                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        if (localAddress != null) socket.Bind(new IPEndPoint(localAddress, 0));
                        await socket.ConnectAsync(new IPEndPoint(target, origin.Port), cancellationToken);
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (SocketException error)
                    {
                        // A socket error moves on to the next address and is kept as the inner
                        // exception.
                        socket.Dispose();
                        lastError = error;
                    }
                    catch
                    {
                        // Any other exception, such as cancellation, disposes the socket and ends
                        // the loop.
                        socket.Dispose();
                        throw;
                    }
                }
                // This is also reached, with a null inner exception, when no IPv4 target existed.
                throw new InvalidOperationException("ControlPlaneUnavailable", lastError);
            }
        };
    }

    public static async Task<string[]> ResolveAsync(
        string nodeAddress,
        Uri controlPlane,
        CancellationToken cancellationToken = default,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
    {
        resolve ??= Dns.GetHostAddressesAsync;
        IPAddress[] nodeAddresses;
        try
        {
            // Literal hosts skip resolve. Only a SocketException from a lookup is mapped to a
            // named error; other exceptions pass through.
            nodeAddresses = IPAddress.TryParse(nodeAddress, out IPAddress? nodeLiteral)
                ? new[] { nodeLiteral }
                : await resolve(nodeAddress, cancellationToken);
        }
        catch (SocketException error)
        {
            throw new InvalidOperationException("NodeUnavailable", error);
        }
        IPAddress[] controlAddresses;
        try
        {
            controlAddresses = IPAddress.TryParse(controlPlane.Host, out IPAddress? controlLiteral)
                ? new[] { controlLiteral }
                : await resolve(controlPlane.Host, cancellationToken);
        }
        catch (SocketException error)
        {
            throw new InvalidOperationException("ControlPlaneUnavailable", error);
        }
        // The control plane needs an IPv4 address, since CreateControlHandler connects only over
        // IPv4.
        if (!controlAddresses.Any(static address => address.AddressFamily == AddressFamily.InterNetwork))
            throw new InvalidOperationException("ControlPlaneUnavailable");
        return Combine(nodeAddresses, controlAddresses);
    }

    public static string[] Combine(
        IEnumerable<IPAddress> nodeAddresses,
        IEnumerable<IPAddress> controlAddresses)
    {
        IPAddress[] nodeIPv4 = nodeAddresses
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
            .ToArray();
        if (nodeIPv4.Length == 0) throw new InvalidOperationException("NodeUnavailable");
        // Node addresses come first, then control plane ones, with duplicates removed by their
        // string form. Node A, B plus control B gives A, B.
        string[] combined = nodeIPv4.Select(address => address.ToString())
            .Concat(controlAddresses
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .Select(address => address.ToString()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The cap of 16 applies after deduplication.
        if (combined.Length > 16) throw new InvalidOperationException("InvalidNodeAddress");
        return combined;
    }
}
