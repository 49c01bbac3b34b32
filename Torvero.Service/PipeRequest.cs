using System.Text.Json.Serialization;

namespace Torvero.Service;

/// <summary>
/// One request per pipe connection, written as one line of JSON and answered by one line holding a
/// PipeResponse. Command is one of "status", "connect", "disconnect", "arm", "routingMode" and
/// "latency"; Version must equal PipeProtocol.Version. For example
/// {"version":1,"command":"routingMode","previousMode":"global","mode":"exclude","routingSessionToken":"…"}.
/// A "latency" reply with Code "LatencyPending" means the measurement still runs: ask again.
/// </summary>
internal sealed record PipeRequest(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("command")] string Command,
    [property: JsonPropertyName("config")] string? Config = null,
    [property: JsonPropertyName("endpoints")] IReadOnlyList<string>? Endpoints = null,
    [property: JsonPropertyName("blockedApplications")]
    IReadOnlyList<string>? BlockedApplications = null,
    [property: JsonPropertyName("recoveryAddress")]
    string? RecoveryAddress = null,
    [property: JsonPropertyName("recoveryPort")]
    int RecoveryPort = 0,
    [property: JsonPropertyName("previousMode")]
    string? PreviousMode = null,
    [property: JsonPropertyName("mode")] string? Mode = null,
    [property: JsonPropertyName("routingSessionToken")]
    string? RoutingSessionToken = null,
    [property: JsonPropertyName("start")] bool Start = false);
