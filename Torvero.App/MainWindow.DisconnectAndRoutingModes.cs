/*
 * Handles two jobs: tearing down the active connection, and switching routing modes from the home
 * view. DisconnectAsync resets the reconnect state and marks the state Disconnecting. It then
 * stops the tunnel service, restoring the system proxy first in AnyTLSOnly builds, clears the home
 * statistics, and ends in Disconnected or Error. HomeModeChanged turns a tagged control into new
 * settings, but only while CanChangeHomeMode allows it. ApplyRoutingSettingsAsync then saves those
 * settings, applies them live, or refuses them.
 */
using System.Windows;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow : Window
{

    private async Task DisconnectAsync()
    {
        // In AnyTLSOnly builds, a call made while a disconnect is already underway returns at
        // once, so the teardown is not repeated.
        if (BuildConfiguration.Current.AnyTLSOnly && state.Current == ConnectionState.Disconnecting)
        {
            return;
        }
        // The shared generation is incremented atomically, and any running connect token is
        // cancelled, before the reconnect fields are cleared.
        Interlocked.Increment(ref connectionIntentGeneration);
        connectionCancellation?.Cancel();
        reconnectEligible = false;
        reconnectAttempt = 0;
        recoveryBegan = null;
        controlPlane.Recovering = false;
        if (BuildConfiguration.Current.AnyTLSOnly)
        {
            // DateTimeOffset.MaxValue holds off auto-connect with no end time; it is never reached
            // by the clock.
            suppressAutoConnectUntil = DateTimeOffset.MaxValue;
        }
        SetState(ConnectionState.Disconnecting, "");
        timer.Stop();
        Exception? stopFailure = null;
        try
        {
            // The service is armed before Restore puts back the saved proxy settings, and this
            // step only runs when a snapshot exists.
            if (BuildConfiguration.Current.AnyTLSOnly && systemProxy.HasSnapshot)
            {
                await RequireTunnelServiceAsync(service => service.ArmAsync());
                systemProxy.Restore();
            }
            await RequireTunnelServiceAsync(service => service.DisconnectAsync());
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("connection.disconnect", exception);
            // The failure is kept rather than rethrown, so the statistics below are still cleared
            // and the final state becomes Error with its message.
            stopFailure = exception;
        }
        if (stopFailure is null)
        {
            // Connections are reset only when stopping the service succeeded.
            controlPlane.ResetConnections();
        }
        viewModel.Home.Duration = "00:00:00";
        viewModel.Home.Upload = viewModel.Home.Download = "0 B";
        viewModel.Home.Speed = "—";
        viewModel.Home.UploadRate = viewModel.Home.DownloadRate = "—";
        previousStatsAt = null;
        previousUpload = previousDownload = 0;
        latencySamples.Clear();
        probes = lostProbes = 0;
        connectionStartedAt = null;
        activeProxyPort = null;
        activeNodeEndpoint = null;
        activeLatencyKey = null;
        // The profile is kept with its ShadowTLS part removed; a null profile stays null.
        profile = profile is null ? null : profile with { ShadowTLS = null };
        // In AnyTLSOnly builds, the friendly error is wrapped in the ErrorNetworkRestore message.
        SetState(stopFailure is null ? ConnectionState.Disconnected : ConnectionState.Error,
            stopFailure is null ? "" :
            BuildConfiguration.Current.AnyTLSOnly ? L("ErrorNetworkRestore", FriendlyError(stopFailure)) : FriendlyError(stopFailure));
    }

    /// <summary>
    /// Modes can change once the first load is done, with no connection request or recovery running
    /// and no exit, while idle, failed or connected; e.g. not while Connecting.
    /// </summary>
    private bool CanChangeHomeMode => initialLoadComplete && !exitRequested && !connectionRequestRunning && !handlingUnexpectedExit &&
        state.Current is ConnectionState.Idle or ConnectionState.Error or ConnectionState.PermissionRequired or ConnectionState.Connected;

    /// <summary>
    /// Saves the new settings. While connected only a global/exclude switch goes live, through the
    /// service with the old mode restored if it fails (RoutingSettingsStore.ApplyModeChangeAsync);
    /// any other change, e.g. tun to systemProxy, waits for a disconnect and is refused.
    /// </summary>
    private async Task ApplyRoutingSettingsAsync(RoutingSettings before, RoutingSettings after)
    {
        // When not connected, the settings are only saved, and a failed save is shown rather than
        // thrown.
        if (state.Current != ConnectionState.Connected)
        {
            try { routingSettings.Save(after); }
            catch (Exception error) { ShowError(error); }
        }
        else if (!RoutingSettingsStore.IsModeOnlyChange(before, after))
            ShowError(new InvalidOperationException("RoutingModeUnavailable"));
        else
            await RunConnectionUiOperationAsync(() => RoutingSettingsStore.ApplyModeChangeAsync(before, after,
                (previous, mode) => RequireTunnelServiceAsync(service => service.ChangeRoutingModeAsync(previous, mode)),
                () => RequireTunnelServiceAsync(service => service.ReadRoutingModeAsync(before.Mode)),
                routingSettings.Save));
        // These refreshes run on every path, including refused or failed changes.
        RenderEntitlement();
        UpdateTray();
        RefreshDiagnostics();
    }

    private async void HomeModeChanged(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string value } && CanChangeHomeMode)
        {
            // The tags "tun" and "systemProxy" set ConnectionMode; any other tag sets Mode.
            var connectionMode = value is "tun" or "systemProxy";
            var before = routingSettings.Read();
            // Choosing the option that is already active does nothing; for example, tag "tun" when
            // ConnectionMode is already "tun".
            if (value != (connectionMode ? before.ConnectionMode : before.Mode))
            {
                var after = connectionMode
                    ? before with { ConnectionMode = value }
                    : before with { Mode = value };
                await ApplyRoutingSettingsAsync(before, after);
            }
        }
    }
}
