/*
 * Holds the current tunnel state and lets it change only along the pairs in a fixed table,
 * throwing on any other move. Static helpers sort error codes into ones that retry, switch line or
 * end access, pick the next node, give the back-off delay and decide when a restart recovery
 * should run.
 */
namespace Torvero.App.Models;

public sealed class ConnectionStateMachine
{
    /// <summary>
    /// Each key lists the states it may move to, and any pair left out makes Transition throw. A
    /// state with no row at all fails the dictionary lookup instead.
    /// </summary>
    static readonly IReadOnlyDictionary<ConnectionState, HashSet<ConnectionState>> Allowed = new Dictionary<ConnectionState, HashSet<ConnectionState>>
    {
        [ConnectionState.Idle] = [ConnectionState.Connecting, ConnectionState.PermissionRequired, ConnectionState.Error, ConnectionState.Disconnecting],
        [ConnectionState.PermissionRequired] = [ConnectionState.Idle, ConnectionState.Connecting, ConnectionState.Disconnecting],
        [ConnectionState.Connecting] = [ConnectionState.Connected, ConnectionState.Blocked, ConnectionState.Error, ConnectionState.Disconnecting],
        [ConnectionState.Connected] = [ConnectionState.Reconnecting, ConnectionState.Blocked, ConnectionState.Disconnecting],
        [ConnectionState.Reconnecting] = [ConnectionState.Connected, ConnectionState.Blocked, ConnectionState.Disconnecting],
        [ConnectionState.Blocked] = [ConnectionState.Reconnecting, ConnectionState.Disconnecting],
        [ConnectionState.Disconnecting] = [ConnectionState.Idle, ConnectionState.Blocked, ConnectionState.Error],
        [ConnectionState.Error] = [ConnectionState.Idle, ConnectionState.Connecting, ConnectionState.Disconnecting]
    };

    public ConnectionState Current { get; private set; }
    public static bool RequiresDisconnect(ConnectionState state) => state is ConnectionState.Connecting or ConnectionState.Connected or ConnectionState.Reconnecting or ConnectionState.Blocked;
    public static bool CanReconnect(string code) => code is "ControlPlaneUnavailable" or "SelectedNodeUnavailable" or "NodeUnavailable" or "CoreStartFailed" or "TunnelConnectivityFailed" or "TunnelServiceUnavailable" or "CoreNotRunning" or "ServiceFailure" or "";

    /// <summary>
    /// When offline, this is true only on the first offline tick. When online, it is true after
    /// being offline, after a gap of more than 10 seconds since the last tick, or when a non-null
    /// path differs from the previous one.
    /// </summary>
    internal static bool RestartRecoveryWindow(bool online, bool wasOffline, TimeSpan sinceLastTick, string? path, string? previousPath) =>
        !online ? !wasOffline : wasOffline || sinceLastTick > TimeSpan.FromSeconds(10) || path is not null && path != previousPath;
    internal static bool CanSwitchLine(string code) =>
        code is "NodeUnavailable" or "SelectedNodeUnavailable" or "TunnelConnectivityFailed" or "CoreNotRunning" or "CoreStartFailed";
    /// <summary>
    /// This changes the caller's list by moving the preferred node to the front on attempts 1 and 2
    /// with no failed node, or else to the end. For example, with [A,B,C] and last node B, attempt
    /// 1 gives B, while attempt 4 gives [A,C,B] at index 1, which is C. An empty list throws on the
    /// modulo.
    /// </summary>
    internal static string SelectAutomaticNode(List<string> available, string? lastConnectedNodeId, int attempt, string? failedNodeId)
    {
        var preferred = failedNodeId is null ? lastConnectedNodeId : failedNodeId.Split('~', 2)[0];
        if (available.Remove(preferred)) available.Insert(failedNodeId is null && attempt <= 2 ? 0 : available.Count, preferred);
        var index = failedNodeId is null ? Math.Max(0, attempt - 3) : Math.Max(0, attempt - 2);
        return available[index % available.Count];
    }
    public static bool EndsAccess(string code) => code is "TrialExpired" or "SubscriptionRequired" or "QuotaExceeded";
    /// <summary>
    /// Attempt 1 gives 2 and attempt 3 gives 10. Zero or less clamps to 2, and 6 or more stays at
    /// 30.
    /// </summary>
    public static int ReconnectDelay(int attempt)
    {
        int[] delays = [2, 5, 10, 20, 30];
        return delays[Math.Clamp(attempt - 1, 0, delays.Length - 1)];
    }
    internal async Task RecoverForProtocolChangeAsync(string? running, string? active, Func<bool> isCurrent, Func<Task> recover)
    {
        if (Current == ConnectionState.Connected
            && active is "ss" or "anytls"
            && active != running
            && isCurrent())
            await recover();
    }
    public void Transition(ConnectionState next)
    {
        // Asking for the current state does nothing, even though no row lists a state as its own
        // successor.
        if (next == Current) return;
        if (!Allowed[Current].Contains(next)) throw new InvalidOperationException($"Invalid tunnel state transition: {Current} -> {next}");
        Current = next;
    }
}
