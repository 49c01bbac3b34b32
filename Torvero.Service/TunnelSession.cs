using System.Text.Json;
using System.Text.Json.Serialization;

namespace Torvero.Service;

/// <summary>
/// What a restarted service needs to undo a session it no longer runs: the core it started, the
/// endpoints whose routes it added, whether the fail-closed block is armed and which applications
/// it blocks. For example {"corePid":4120,"startedAt":"…","endpoints":["203.0.113.5"],"armed":false,
/// "blockedApplications":[]}. Endpoints stay listed until their routes are removed.
/// </summary>
internal sealed record TunnelSession(
    [property: JsonPropertyName("corePid")] int? CorePid,
    [property: JsonPropertyName("startedAt")]
    DateTimeOffset? StartedAt,
    [property: JsonPropertyName("endpoints")]
    IReadOnlyList<string> Endpoints,
    [property: JsonPropertyName("armed")] bool Armed,
    [property: JsonPropertyName("blockedApplications")]
    IReadOnlyList<string> BlockedApplications)
{
    public static TunnelSession None { get; } = new(null, null, [], false, []);

    /// <summary>
    /// Nothing is left to undo, so no record needs to be kept.
    /// </summary>
    [JsonIgnore] public bool IsEmpty => CorePid is null && Endpoints.Count == 0 && !Armed && BlockedApplications.Count == 0;
}

/// <summary>
/// Keeps the TunnelSession as tunnel-session.json in the service's data directory, the directory
/// the runtime keeps private (%ProgramData%\TataAnyTLS). A write goes to a temporary file first, so
/// a crash leaves either the old record or the new one.
/// </summary>
internal sealed class TunnelSessionStore(string directory)
{
    private readonly string path = Path.Combine(directory, "tunnel-session.json");

    /// <summary>
    /// The service's data directory, the same one PrivilegedTunnelRuntime uses.
    /// </summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "TataAnyTLS");

    /// <summary>
    /// Null when no record exists; an unreadable record throws JsonException.
    /// </summary>
    public TunnelSession? Load() =>
        File.Exists(path) ? JsonSerializer.Deserialize<TunnelSession>(File.ReadAllText(path)) : null;

    public void Save(TunnelSession session)
    {
        Directory.CreateDirectory(directory);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(session));
        File.Move(temporary, path, true);
    }

    public void Delete() => File.Delete(path);
}
