/*
 * Immutable endpoint record with an Enabled flag; an omitted Id becomes empty and omitted TlsPins
 * become null.
 */
namespace Torvero.App.Models;

public sealed record ProtocolEndpoint(
    string Protocol,
    string Address,
    int Port,
    string ServerName,
    string CertificatePin,
    bool Enabled,
    IReadOnlyList<string>? TlsPins = null,
    string Id = "");
