/*
 * Switches to another node: disconnects, persists the choice and reconnects under a new connection
 * intent.
 */
using Torvero.App.Models;

namespace Torvero.App;

public partial class MainWindow
{
    private async Task SelectNodeAsync(string nodeId)
    {
        var owner = authSession;
        await DisconnectAsync();
        // Stops if the disconnect left another state, an exit was requested, or the signed-in user
        // or device changed meanwhile.
        if (state.Current != ConnectionState.Disconnected || exitRequested || (authSession?.UserId != owner?.UserId || authSession?.DeviceId != owner?.DeviceId)) return;
        // "auto" is accepted when any node is available.
        if (!nodes.Any(node => node.Available && (nodeId == "auto" || node.Id == nodeId))) throw new InvalidOperationException("SelectedNodeUnavailable");
        routingSettings.Save(routingSettings.Read() with { SelectedNodeId = nodeId });
        selectedNodeId = nodeId;
        RenderSelectedNode();
        if (authSession is null) { RequireLogin(PendingLoginAction.Connect); return; }
        await ConnectAsync(Interlocked.Increment(ref connectionIntentGeneration));
    }
}
