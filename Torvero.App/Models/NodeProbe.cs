/*
 * Immutable record of the address, port, server name and pins for probing a node.
 */
namespace Torvero.App.Models;

public sealed record NodeProbe(
    string Address,
    int Port,
    string ServerName,
    string CertificatePin,
    IReadOnlyList<string>? TlsPins = null);
