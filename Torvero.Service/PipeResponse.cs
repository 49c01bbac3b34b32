/*
 * An immutable record for a reply, whose properties serialize under the JSON names given in their
 * attributes; callers must supply Ok and State, and the rest default.
 */
using System.Text.Json.Serialization;

namespace Torvero.Service;

/// <summary>
/// Version defaults to 1 and ConnectionMode to "tun", so omitting either still yields those values
/// rather than null.
/// </summary>
internal sealed record PipeResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("code")] string? Code = null,
    [property: JsonPropertyName("version")] int Version = 1,
    [property: JsonPropertyName("corePid")] int? CorePid = null,
    [property: JsonPropertyName("startedAt")]
    DateTimeOffset? StartedAt = null,
    [property: JsonPropertyName("nativeCode")]
    int? NativeCode = null,
    [property: JsonPropertyName("connectionMode")]
    string? ConnectionMode = "tun",
    [property: JsonPropertyName("proxyPort")]
    int? ProxyPort = null,
    [property: JsonPropertyName("uploadBytes")]
    long? UploadBytes = null,
    [property: JsonPropertyName("downloadBytes")]
    long? DownloadBytes = null,
    [property: JsonPropertyName("routingMode")]
    string? RoutingMode = null,
    [property: JsonPropertyName("routingSessionToken")]
    string? RoutingSessionToken = null,
    [property: JsonPropertyName("latencyMs")]
    long? LatencyMs = null)
{
    /// <summary>
    /// Overrides the record's generated ToString to print only five properties; doubled braces emit
    /// literal braces.
    /// </summary>
    public override string ToString() =>
        $"PipeResponse {{ Ok = {Ok}, State = {State}, Code = {Code}, CorePid = {CorePid}, RoutingMode = {RoutingMode} }}";
}
