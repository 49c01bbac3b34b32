/*
 * Feeds TunnelEndpointAddresses.ReadDnsResponse hand-built replies to a query from CreateDnsQuery.
 * It checks a good reply first, then one broken in a single way, and expects InvalidDataException
 * with InvalidDnsResponse for every fault.
 */
using System.Net;
using Torvero.App.Services;
using Xunit;

namespace Torvero.Tests;

/// <summary>The encrypted resolver's answer check (TunnelEndpointAddresses.ReadDnsResponse).</summary>
public sealed class ClientDnsTests
{
    /// <summary>
    /// Turns the query into a reply. It sets the response and recursion-available flags and writes
    /// the answer count into byte 7, the low byte of ANCOUNT. It then appends A records that point
    /// back to the question name at offset 12, with class IN, TTL 60 and four data bytes.
    /// </summary>
    private static byte[] Answer(byte[] query, params byte[][] addresses)
    {
        var response = new List<byte>(query);
        response[2] = 0x81; // QR, RD
        response[3] = 0x80; // RA, RCODE 0
        response[7] = (byte)addresses.Length;
        foreach (var address in addresses)
            response.AddRange([0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, .. address]);
        return response.ToArray();
    }

    [Theory]
    [InlineData("id")]
    [InlineData("truncated")]
    [InlineData("rcode")]
    [InlineData("question")]
    [InlineData("no-answer")]
    [InlineData("short-data")]
    [InlineData("seventeen")]
    public void ReadDnsResponseRefuses(string fault)
    {
        var query = TunnelEndpointAddresses.CreateDnsQuery("node.example");
        // Two identical A records come back as a single address.
        Assert.Equal([IPAddress.Parse("192.0.2.7")], TunnelEndpointAddresses.ReadDnsResponse(query, Answer(query, [192, 0, 2, 7], [192, 0, 2, 7])));
        // Count and length faults: no answer records, seventeen records, or the last two data
        // bytes cut off.
        var response = fault switch
        {
            "no-answer" => Answer(query),
            "seventeen" => Answer(query, Enumerable.Repeat(new byte[] { 192, 0, 2, 7 }, 17).ToArray()),
            "short-data" => Answer(query, [192, 0, 2, 7])[..^2],
            _ => Answer(query, [192, 0, 2, 7]),
        };
        // Header and question faults: a flipped ID, the TC bit set, RCODE 3, or the question
        // name's first character (offset 13, after the length byte at 12) replaced.
        switch (fault)
        {
            case "id": response[0] ^= 0xFF; break;
            case "truncated": response[2] |= 0x02; break;
            case "rcode": response[3] = 0x83; break;
            case "question": response[13] = (byte)'x'; break;
        }
        Assert.Equal("InvalidDnsResponse", Assert.Throws<InvalidDataException>(() => TunnelEndpointAddresses.ReadDnsResponse(query, response)).Message);
    }
}
