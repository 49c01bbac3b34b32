/*
 * Immutable record of one node's connection settings; the trailing parameters have defaults, so
 * callers may omit pins, endpoint, revision, trust certificate and ShadowTLS.
 */
namespace Torvero.App.Models;

public sealed record BootstrapProfile(
    string NodeId,
    string Protocol,
    string Address,
    int Port,
    string ServerName,
    string CertificatePin,
    string Credential,
    IReadOnlyList<string>? TlsPins = null,
    string EndpointId = "",
    long CatalogRevision = 0,
    string TrustCertificate = "",
    ShadowTLSProfile? ShadowTLS = null);
