using System.IO;
using System.Net;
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
/// The Connect button connects while idle and disconnects while the tunnel is connecting,
/// connected, reconnecting or blocked, e.g. a click during Connecting cancels that attempt.
/// </summary>
private async void Connect_Click(object sender, RoutedEventArgs e)
{
    try
    {
        if (ConnectionStateMachine.RequiresDisconnect(state.Current)) await DisconnectAsync();
        else await BeginConnectAsync(userInitiated: true);
    }
    catch (Exception error) { ShowError(error); }
}

/// <summary>
/// Signed out, a user's connect opens sign-in and resumes after it; an automatic one just stops.
/// An unacknowledged telemetry disclosure stops here too, its panel stays open and its
/// acknowledgement calls back in.
/// </summary>
private async Task BeginConnectAsync(bool userInitiated)
{
    if (exitRequested || connectionRequestRunning || ConnectionStateMachine.RequiresDisconnect(state.Current)) return;
    if (authSession is null)
    {
        if (userInitiated) RequireLogin(PendingLoginAction.Connect);
        return;
    }
    try
    {
        if (!await EnsureTrafficTelemetryAcknowledgedAsync()) return;
    }
    catch (Exception error)
    {
        ShowError(error);
        return;
    }
    var generation = BeginConnectionIntent();
    await RunConnectionUiOperationAsync(() => ConnectAsync(generation, true, false));
}

/// <summary>
/// A new intent makes every older one stale: its generation no longer matches and its token is
/// cancelled, e.g. a node switch during a connect drops that connect's result.
/// </summary>
private long BeginConnectionIntent()
{
    connectionCancellation?.Cancel();
    return Interlocked.Increment(ref connectionIntentGeneration);
}

/// <summary>
/// Runs one connect, disconnect-and-switch or recovery at a time; a second request while one runs
/// is dropped. The stored task never faults, so closing the window can wait for it, and failures
/// are shown instead, e.g. TunnelServiceUnavailable as the tunnel-service error.
/// </summary>
private Task RunConnectionUiOperationAsync(Func<Task> operation)
{
    if (connectionRequestRunning) return connectionOperation ?? Task.CompletedTask;
    connectionRequestRunning = true;
    RenderEntitlement();
    return connectionOperation = RunAsync();

    async Task RunAsync()
    {
        try { await operation(); }
        catch (OperationCanceledException error) { DiagnosticLog.Write("connection.operation-cancelled", error); }
        catch (Exception error) { ShowError(error); }
        finally
        {
            connectionRequestRunning = false;
            RenderEntitlement();
        }
    }
}

/// <summary>
/// One request to the tunnel service. A pipe that cannot be opened or breaks becomes
/// TunnelServiceUnavailable and marks the service unavailable; a refusal keeps the service's code,
/// e.g. RoutingModeUnavailable.
/// </summary>
private async Task<T> RequireTunnelServiceAsync<T>(Func<TunnelServiceClient, Task<T>> operation)
{
    try
    {
        var result = await operation(tunnelService);
        tunnelServiceAvailable = true;
        return result;
    }
    catch (Exception error) when (error is IOException or TimeoutException)
    {
        tunnelServiceAvailable = false;
        throw new InvalidOperationException("TunnelServiceUnavailable", error);
    }
}

private Task RequireTunnelServiceAsync(Func<TunnelServiceClient, Task> operation) =>
    RequireTunnelServiceAsync(async service =>
    {
        await operation(service);
        return true;
    });

/// <summary>
/// The service's status. With waitForService a service that is still starting gets three tries
/// one second apart; the launch check asks once so the window is never held up by it.
/// </summary>
private async Task<TunnelServiceStatus> PrepareTunnelServiceAsync(bool waitForService)
{
    for (var attempt = 1; ; attempt++)
    {
        try { return await RequireTunnelServiceAsync(service => service.StatusAsync()); }
        catch (InvalidOperationException error) when (waitForService && attempt < 3 && error.Message == "TunnelServiceUnavailable")
        {
            await Task.Delay(1000);
        }
    }
}

/// <summary>
/// One connection attempt for the given intent. reloadCatalog reads the node catalog again first;
/// a replacement runs while Reconnecting, moves off the failed line when the last failure allows
/// switching (CanSwitchLine) and leaves failures to its caller. Direct routing has no tunnel and
/// is refused before anything is rendered. An entitlement refusal blocks and never connects, e.g.
/// TrialExpired ends with the renewal message and the Plans tab.
/// </summary>
private async Task ConnectAsync(long generation, bool reloadCatalog = true, bool replacement = false)
{
    var cancellation = new CancellationTokenSource();
    connectionCancellation = cancellation;
    var token = cancellation.Token;
    void RequireCurrentIntent()
    {
        if (generation != Volatile.Read(ref connectionIntentGeneration)) throw new OperationCanceledException();
        token.ThrowIfCancellationRequested();
    }
    var serviceStarted = false;
    try
    {
        if (authSession is null) throw new InvalidOperationException("AuthRequired");
        var routing = routingSettings.Read();
        if (routing.Mode == "direct") throw new InvalidOperationException("RoutingModeUnavailable");
        if (!replacement)
        {
            reconnectAttempt = 0;
            SetState(ConnectionState.Connecting);
            // The running request disabled Connect; in Connecting it turns into the cancel button.
            RenderEntitlement();
        }
        await PrepareTunnelServiceAsync(true);
        RequireCurrentIntent();
        var failedNodeId = replacement && ConnectionStateMachine.CanSwitchLine(reconnectFailureCode)
            ? profile?.NodeId ?? (lastConnectedNodeId.Length > 0 ? lastConnectedNodeId : null) : null;
        await PrepareSubscriptionProfileAsync(RefreshConnectionAccessAsync(RequireCurrentIntent), !reloadCatalog, failedNodeId);
        RequireCurrentIntent();
        var current = profile ?? throw new InvalidOperationException("InvalidProfileData");
        var credential = credentials.Read() ?? throw new InvalidOperationException("InvalidProfileData");
        var endpoints = await controlPlane.PrepareTransportAsync(current.Server.Address, nodes);
        RequireCurrentIntent();
        var envelope = renderer.Render(current, credential, routing);
        var status = await RequireTunnelServiceAsync(service => service.ConnectAsync(envelope, endpoints,
            routing.BlockedApplications, endpoints[0], current.ShadowTLS?.Port ?? current.Server.Port, token));
        serviceStarted = true;
        RequireCurrentIntent();
        activeConnectionMode = status.ConnectionMode;
        activeProxyPort = status.ProxyPort;
        if (activeConnectionMode == "systemProxy")
            systemProxy.Apply(activeProxyPort ?? throw new InvalidOperationException("SystemProxyUnavailable"), controlPlane.BaseUri.Host);
        // New control-plane clients use the addresses just prepared, which bypass the tunnel.
        controlPlane.ResetConnections();
        await VerifyTunnelConnectivityAsync(activeConnectionMode == "systemProxy" ? activeProxyPort : null, true, token);
        RequireCurrentIntent();
        entitlement = await HeartbeatWithTransientRetryAsync(generation, token);
        RequireCurrentIntent();
        activeNodeEndpoint = IPAddress.Parse(endpoints[0]);
        activeLatencyKey = nodes.FirstOrDefault(node => node.Id == current.NodeId) is { } activeNode ? LatencyKey(activeNode) : null;
        lastConnectedNodeId = current.NodeId ?? "";
        routingSettings.Save(routingSettings.Read() with { LastConnectedNodeId = lastConnectedNodeId });
        reconnectEligible = true;
        reconnectAttempt = 0;
        reconnectFailureCode = "";
        recoveryBegan = null;
        controlPlane.Recovering = false;
        connectionStartedAt = status.StartedAt ?? DateTimeOffset.UtcNow;
        previousStatsAt = null;
        previousUpload = previousDownload = 0;
        lastConnectionTick = lastHealthCheck = DateTimeOffset.UtcNow;
        physicalNetwork = NetworkIdentity.CurrentUplink();
        healthFailureSince = null;
        SetState(ConnectionState.Connected);
        timer.Start();
    }
    catch (Exception error) when (generation != Volatile.Read(ref connectionIntentGeneration))
    {
        // A disconnect or a newer connect owns the state now. A tunnel this attempt started after
        // that disconnect finished is stopped again.
        DiagnosticLog.Write("connection.superseded", error);
        if (serviceStarted && state.Current == ConnectionState.Disconnected) await DisconnectAsync();
    }
    catch (Exception error) when (ConnectionStateMachine.EndsAccess(error.Message) || error is ConnectionEntitlementDeniedException)
    {
        DiagnosticLog.Write("connection.entitlement", error);
        await BlockConnectedTunnelAsync(error.Message);
    }
    catch (Exception) when (replacement)
    {
        // The service keeps traffic blocked until a later attempt succeeds or recovery ends.
        if (serviceStarted)
            try { await RequireTunnelServiceAsync(service => service.ArmAsync()); }
            catch (Exception armError) { DiagnosticLog.Write("connection.recovery-guard", armError); }
        throw;
    }
    catch (Exception error)
    {
        DiagnosticLog.Write("connection.connect", error);
        // A tunnel that came up but failed its checks is stopped first; a failed stop keeps its own
        // network-restore message.
        if (serviceStarted || systemProxy.HasSnapshot) await DisconnectAsync();
        if (state.Current != ConnectionState.Error)
            SetState(ConnectionState.Error, FriendlyError(new InvalidOperationException(ReconnectErrorCode(error))));
    }
}

/// <summary>
/// One recovery attempt while Reconnecting, on the intent recovery began, so the backoff in
/// MonitorConnection still applies. Its failure code picks the next line (CanSwitchLine), and a
/// code recovery cannot fix ends recovery, e.g. InvalidRoutingRules disconnects with its message.
/// </summary>
private async Task ConnectReplacementAsync()
{
    if (state.Current != ConnectionState.Reconnecting || !CanRecoverConnection()) return;
    try
    {
        await ConnectAsync(Volatile.Read(ref connectionIntentGeneration), false, true);
    }
    catch (Exception error)
    {
        reconnectFailureCode = ReconnectErrorCode(error);
        DiagnosticLog.Write("connection.recovery-attempt", error);
        if (ConnectionStateMachine.CanReconnect(reconnectFailureCode)) return;
        var message = FriendlyError(new InvalidOperationException(reconnectFailureCode));
        await DisconnectAsync();
        ShowMessage(message, true);
    }
}

/// <summary>
/// The entitlement ended while a tunnel was up or starting: no recovery, the tunnel stops and the
/// reason stays on screen; a reason that ends access opens the Plans tab for renewal, e.g.
/// SubscriptionRequired, while QuotaExceeded only shows its message.
/// </summary>
private async Task BlockConnectedTunnelAsync(string reason)
{
    if (!ConnectionStateMachine.RequiresDisconnect(state.Current)) return;
    reconnectEligible = false;
    timer.Stop();
    var message = FriendlyError(new InvalidOperationException(reason));
    SetState(ConnectionState.Blocked, message);
    if (BuildConfiguration.Current.AnyTLSOnly)
    {
        await DisconnectAsync();
        ShowMessage(message, true);
    }
    if (ConnectionStateMachine.EndsAccess(reason) && !exitRequested) MainNavigation.SelectedItem = PlansTab;
}

/// <summary>
/// Auto-connect runs once per launch or network change, signed in, with the service up, while
/// idle, and not after the user disconnected (suppressAutoConnectUntil). The reason picks the
/// setting, e.g. "network" needs AutoConnectOnNetwork, and a trusted network is skipped when
/// SkipTrustedNetworks is on.
/// </summary>
private async Task TryAutoConnectAsync(string reason)
{
    if (autoConnectRunning || exitRequested || authSession is null || !tunnelServiceAvailable || connectionRequestRunning ||
        state.Current != ConnectionState.Disconnected || DateTimeOffset.UtcNow < suppressAutoConnectUntil) return;
    var routing = routingSettings.Read();
    if (!(reason == "launch" ? routing.AutoConnectOnLaunch : routing.AutoConnectOnNetwork) || routing.Mode == "direct") return;
    autoConnectRunning = true;
    try
    {
        if (routing.SkipTrustedNetworks && NetworkIdentity.CurrentHash() is { } network && routing.TrustedNetworkHashes.Contains(network)) return;
        DiagnosticLog.Write("connection.auto-connect." + reason);
        await BeginConnectAsync(userInitiated: false);
    }
    catch (Exception error) { DiagnosticLog.Write("connection.auto-connect", error); }
    finally { autoConnectRunning = false; }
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
