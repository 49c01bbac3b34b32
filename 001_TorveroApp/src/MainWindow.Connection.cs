using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow
{
private void SetState(ConnectionState next, string message = "")
{
    // In AnyTLS builds, every intermediate state cancels in-flight latency probes, and later
    // probes get a new token.
    if (BuildConfiguration.Current.AnyTLSOnly &&
        next is not ConnectionState.Disconnected and not ConnectionState.Connected)
    {
        latencyProbeCancellation.Cancel();
        latencyProbeCancellation = new();
    }
    // Transition failures are ignored only when moving to Error, so an error can always be shown.
    // Other rejected transitions throw before any UI update.
    try { state.Transition(next); }
    catch when (next == ConnectionState.Error) { }
    // MinValue makes the next latency check due immediately after connecting.
    if (BuildConfiguration.Current.AnyTLSOnly && next == ConnectionState.Connected)
        nextLatencyRefreshAt = DateTimeOffset.MinValue;
    ApplyStateLabels(next);
    DiagnosticLog.Write("connection.state." + next);
    RenderSelectedNode();
    // Keeps at most the 50 newest state events. Diagnostics reports the last 20 of these.
    stateEvents.Enqueue(new { at = DateTimeOffset.UtcNow, state = StateLabel(next) });
    while (stateEvents.Count > 50) stateEvents.Dequeue();
    ShowMessage(message, next is ConnectionState.Error or ConnectionState.PermissionRequired);
    UpdateTray();
    RefreshDiagnostics();
}

private void ApplyStateLabels(ConnectionState next)
{
    viewModel.State = StateLabel(next);
    viewModel.Home.IsConnected = next == ConnectionState.Connected;
    viewModel.Home.HasConnectionDetail = next is ConnectionState.Connecting
        or ConnectionState.Connected or ConnectionState.Reconnecting or ConnectionState.Blocked;
    ConnectionGlobe.Visibility = viewModel.Home.IsConnected ? Visibility.Visible : Visibility.Collapsed;
    // Error colours are fixed. Other states use resource references so theme changes repaint them.
    if (next is ConnectionState.Error or ConnectionState.PermissionRequired)
        ConnectionStatusDot.Fill = Brushes.Crimson;
    else ConnectionStatusDot.SetResourceReference(Shape.FillProperty,
        next == ConnectionState.Connected ? "PrimaryBrush" : "MutedBrush");
    viewModel.Home.ConnectionHint = L(next switch
    {
        ConnectionState.Connected => "SecureConnectionHint",
        ConnectionState.Connecting or ConnectionState.Reconnecting => "ConnectionWorkingHint",
        ConnectionState.Disconnecting => "ConnectionStoppingHint",
        ConnectionState.Blocked => "UnexpectedBlocked",
        ConnectionState.Error => "ErrorGeneric",
        ConnectionState.PermissionRequired => "ErrorTunnelService",
        _ => "ConnectionIdleHint"
    });
    viewModel.ConnectAction = L(next switch
    {
        ConnectionState.Connecting or ConnectionState.Connected or ConnectionState.Reconnecting => "DisconnectAction",
        ConnectionState.Blocked => "BlockedAction",
        ConnectionState.Disconnecting => "DisconnectingAction",
        _ => "Connect"
    });
}

/// <summary>
/// Network, timeout and cancellation failures map to a control-plane code, and other IO failures to
/// a tunnel-service code. Anything else passes its raw message through as the code.
/// </summary>
private static string ReconnectErrorCode(Exception error) => error is HttpRequestException or SocketException
    or TimeoutException or TaskCanceledException ? "ControlPlaneUnavailable" :
    error is IOException ? "TunnelServiceUnavailable" : error.Message;

/// <summary>
/// The snapshot is dropped if the user, device or connection intent changed, or the tunnel left
/// Connected, during the await. Failures are only logged.
/// </summary>
private async Task RefreshConnectedUsageAsync(AuthSession session, long intent)
{
    usageRefreshRunning = true;
    try
    {
        var snapshot = await controlPlane.UsageAsync(session, false);
        if (authSession?.UserId != session.UserId || authSession?.DeviceId != session.DeviceId ||
            intent != Volatile.Read(ref connectionIntentGeneration) || state.Current != ConnectionState.Connected) return;
        entitlement = snapshot.Entitlement;
        subscription = snapshot.Subscription;
        // The new entitlement is stored before blocking, so later renders see the denial. A blank
        // reason falls back to SubscriptionRequired.
        if (!entitlement.Allowed)
        {
            await BlockConnectedTunnelAsync(string.IsNullOrWhiteSpace(entitlement.Reason)
                ? "SubscriptionRequired" : entitlement.Reason);
            return;
        }
        RenderEntitlement();
    }
    catch (Exception error)
    {
        DiagnosticLog.Write("connection.usage-refresh", error);
    }
    finally { usageRefreshRunning = false; }
}

private void RefreshDiagnostics()
{
    // Rebuilt on every state change. Node latency prefers the active profile's node and falls back
    // to the selected node.
    viewModel.Account.Diagnostics = JsonSerializer.Serialize(new
    {
        product = L("ProductName"),
        appVersion = BuildConfiguration.Current.AnyTLSOnly ? OnlineUpdater.DisplayVersion : "0.2.0-beta.4",
        build = typeof(MainWindow).Assembly.ManifestModule.ModuleVersionId,
        generatedAt = DateTimeOffset.Now, operatingSystem = RuntimeInformation.OSDescription,
        operatingSystemArchitecture = RuntimeInformation.OSArchitecture.ToString(),
        processArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
        framework = RuntimeInformation.FrameworkDescription, language = LocaleManager.Current.ToString(),
        appearance = new { mode = ThemeManager.Current.ToString(), palette = ThemeManager.CurrentPalette.ToString() },
        coreVersion = "v26.5.9", state = StateLabel(state.Current),
        checks = new
        {
            remoteData = remoteDataState.ToString().ToLowerInvariant(),
            connectionAction = viewModel.Home.CanConnect ? "available" : connectionRequestRunning ? "busy" : "initializing",
            controlPlane = authSession is null ? "signed_out" : "authenticated",
            nodeTls = profile is null ? "not_configured" : "pins_configured",
            protocol = profile?.EffectiveTransportProtocol ?? (BuildConfiguration.Current.AnyTLSOnly ? "anytls" : "trojan"),
            connectionMode = activeConnectionMode, requestedConnectionMode = routingSettings.Read().ConnectionMode,
            routingMode = routingSettings.Read().Mode,
            trafficMetric = BuildConfiguration.Current.AnyTLSOnly ? "mihomo_session_bytes" : "xray_tun_bytes",
            latencyMetric = BuildConfiguration.Current.AnyTLSOnly ? "mihomo_unified_https204" : "tls_handshake",
            nodeLatencyMs = (nodes.FirstOrDefault(node => node.Id == profile?.NodeId) ??
                nodes.FirstOrDefault(node => node.Id == selectedNodeId))?.LatencyMs,
            core = state.Current == ConnectionState.Connected ? "running" : "stopped", coreError = "see_recent_events",
            network = tunnelServiceAvailable ? "service_ready" : "service_unavailable",
            dns = state.Current == ConnectionState.Connected
                ? (activeConnectionMode == "systemProxy" ? "application_proxy" : "tunnel") : "not_connected",
            route = tunnelServiceAvailable ? "service_managed" : "unknown",
            subscription = entitlement?.Allowed == true ? "active" : "inactive"
        },
        recentStates = stateEvents.TakeLast(20),
        recentEvents = DiagnosticLog.ReadRecent()
    }, new JsonSerializerOptions
    {
        WriteIndented = true
    });
}
}
