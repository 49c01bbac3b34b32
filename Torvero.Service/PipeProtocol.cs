namespace Torvero.Service;

/// <summary>
/// Name and Version identify the pipe contract, so both ends must match.
/// </summary>
internal static class PipeProtocol
{
    public const int Version = 1;
    public const string Name = "Torvero.AnyTLS.Tunnel.v2";
}
