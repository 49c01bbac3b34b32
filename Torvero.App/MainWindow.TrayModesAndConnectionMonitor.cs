using System.Windows;
using System.Windows.Markup;
using Torvero.App.Models;
using Torvero.App.Services;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;

namespace Torvero.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tray items carry the mode name in Tag. Clicks are ignored unless the home mode can currently
    /// be changed.
    /// </summary>
    private async void TrayMenuItem_Click(object sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem { Tag: string mode } &&
            CanChangeHomeMode)
        {
            // "tun" and "systemProxy" select the connection mode. Any other tag selects the
            // routing mode.
            var connectionMode = mode is "tun" or "systemProxy";
            // The connection mode is only switched while disconnected. Otherwise the click does
            // nothing.
            if (connectionMode && state.Current != ConnectionState.Disconnected)
                return;
            var before = routingSettings.Read();
            // Settings are applied only when the chosen value differs from the stored one.
            if (mode != (connectionMode ? before.ConnectionMode : before.Mode))
                await ApplyRoutingSettingsAsync(before, connectionMode
                    ? before with { ConnectionMode = mode }
                    : before with { Mode = mode });
        }
    }
    private async Task MonitorConnection()
    {
        var owner = this;
        if (state.Current == ConnectionState.Reconnecting)
        {
            if (!handlingUnexpectedExit)
            {
                // The recovery path is refreshed only in AnyTLSOnly builds. Other builds treat it
                // as ready.
                var recoveryPathReady = !BuildConfiguration.Current.AnyTLSOnly || RefreshRecoveryPath();
                // This also proceeds when recovery is impossible, so that the disconnect below
                // runs.
                if (!connectionRequestRunning && (recoveryPathReady || !CanRecoverConnection()))
                {
                    var recoveryTimedOut = BuildConfiguration.Current.AnyTLSOnly &&
                        RecoveryTimeRemaining <= TimeSpan.Zero;
                    if (!recoveryTimedOut && CanRecoverConnection())
                    {
                        var now = DateTimeOffset.UtcNow;
                        var network = BuildConfiguration.Current.AnyTLSOnly
                            ? physicalNetwork : NetworkIdentity.CurrentHash();
                        // Outside AnyTLSOnly, a null network hash means no network, so the tick
                        // waits. A changed network skips the remaining backoff.
                        if ((network != null || BuildConfiguration.Current.AnyTLSOnly) &&
                            (now >= nextRecoveryAttempt ||
                             (network != null && network != physicalNetwork)))
                        {
                            physicalNetwork = network ?? physicalNetwork;
                            reconnectAttempt++;
                            // The intent generation is captured so that backoff is only scheduled
                            // if no newer connect or disconnect happened during the attempt.
                            var recoveryGeneration = Volatile.Read(in owner.connectionIntentGeneration);
                            await owner.RunConnectionUiOperationAsync(async () =>
                                await owner.ConnectReplacementAsync());
                            if (recoveryGeneration == Volatile.Read(in owner.connectionIntentGeneration) &&
                                state.Current == ConnectionState.Reconnecting &&
                                reconnectAttempt > 0)
                                nextRecoveryAttempt = DateTimeOffset.UtcNow
                                    .AddSeconds(ConnectionStateMachine.ReconnectDelay(reconnectAttempt));
                        }
                        // The state stays Reconnecting even when this tick made no attempt.
                        return;
                    }
                    if (recoveryTimedOut)
                        DiagnosticLog.Write("connection.recovery-timeout");
                    // This is reached when recovery timed out or cannot be done.
                    await DisconnectAsync();
                }
            }
            return;
        }
        // Skip the tick while stats, a connection request or exit handling is in progress, so
        // awaited ticks never overlap.
        if (connectionStartedAt == null || statsRefreshRunning ||
            connectionRequestRunning || handlingUnexpectedExit) return;
        if (BuildConfiguration.Current.AnyTLSOnly && reconnectEligible)
        {
            var now = DateTimeOffset.UtcNow;
            var physicalUplink = NetworkIdentity.CurrentUplink();
            // A gap over 10 s between ticks, or a changed uplink, forces a health check. Stats are
            // skipped for that tick.
            if (now - lastConnectionTick > TimeSpan.FromSeconds(10) ||
                physicalUplink != physicalNetwork)
            {
                if (healthCheckRunning) return;
                lastConnectionTick = now;
                physicalNetwork = physicalUplink;
                await CheckConnectionHealthAsync(true);
                return;
            }
            lastConnectionTick = now;
            // Health is checked every 15 s, or every 5 s once a failure has begun. The check is
            // not awaited.
            if (!healthCheckRunning && now - lastHealthCheck >= TimeSpan.FromSeconds(healthFailureSince == null ? 15 : 5))
                _ = CheckConnectionHealthAsync();
        }
        // The flag is set before the first await and cleared in finally, even on failure.
        owner.statsRefreshRunning = true;
        var generation = Volatile.Read(in owner.connectionIntentGeneration);
        var startedAt = owner.connectionStartedAt;
        try
        {
            var status = await owner.tunnelService.StatusAsync();
            // Discard the status if the connection was replaced or restarted while awaiting.
            if (BuildConfiguration.Current.AnyTLSOnly &&
                (generation != Volatile.Read(in owner.connectionIntentGeneration) ||
                 startedAt != owner.connectionStartedAt)) return;
            owner.tunnelServiceAvailable = true;
            if (status.State != "connected")
            {
                // The timer is stopped first so that ticks do not run during exit recovery.
                owner.timer.Stop();
                await owner.RecoverUnexpectedExitAsync("CoreNotRunning");
                return;
            }
            var elapsed = DateTimeOffset.UtcNow - owner.connectionStartedAt!.Value;
            owner.viewModel.Home.Duration = $"{(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
            // AnyTLSOnly builds need both counters from the status. Other builds read totals from
            // statsReader.
            var totals = BuildConfiguration.Current.AnyTLSOnly
                ? status.UploadBytes is { } upload && status.DownloadBytes is { } download
                    ? ((long, long)?)(upload, download) : null
                : await owner.statsReader.ReadAsync();
            if (totals is { } current)
            {
                owner.viewModel.Home.Upload = FormatBytes(current.Item1);
                owner.viewModel.Home.Download = FormatBytes(current.Item2);
                var now = DateTimeOffset.UtcNow;
                // In AnyTLSOnly builds, a counter that went backwards shows "—" instead of a rate.
                if (owner.previousStatsAt is { } previous &&
                    (!BuildConfiguration.Current.AnyTLSOnly ||
                     current.Item1 >= owner.previousUpload &&
                     current.Item2 >= owner.previousDownload))
                {
                    // The elapsed time is floored at 0.1 s to avoid dividing by zero. Example:
                    // 3,000,000 more bytes over 2 s gives 1,500,000 B/s.
                    var seconds = Math.Max(.1,
                        (now - owner.previousStatsAt.Value).TotalSeconds);
                    owner.viewModel.Home.UploadRate = FormatBytes((long)Math.Max(0,
                        (current.Item1 - owner.previousUpload) / seconds)) + "/s";
                    owner.viewModel.Home.DownloadRate = FormatBytes((long)Math.Max(0,
                        (current.Item2 - owner.previousDownload) / seconds)) + "/s";
                    owner.viewModel.Home.Speed =
                        $"↑ {owner.viewModel.Home.UploadRate} · ↓ {owner.viewModel.Home.DownloadRate}";
                }
                else
                {
                    owner.viewModel.Home.Speed = "—";
                    owner.viewModel.Home.UploadRate = owner.viewModel.Home.DownloadRate = "—";
                }
                // The baseline moves even when the rate was skipped, so the next tick measures
                // from the new values.
                owner.previousUpload = current.Item1;
                owner.previousDownload = current.Item2;
                owner.previousStatsAt = now;
            }
            else
            {
                owner.viewModel.Home.Speed = "—";
                owner.viewModel.Home.UploadRate = owner.viewModel.Home.DownloadRate = "—";
                // With no baseline, the next sample shows "—" rather than a rate across the gap.
                owner.previousStatsAt = null;
            }
            // This runs while the counter is a multiple of 5. Because the counter is incremented
            // later, the first tick with a counter of 0 probes.
            if (owner.usageRefreshTicks % 5 == 0)
            {
                // The profile's node is preferred, with the selected node as fallback.
                var node = owner.nodes.FirstOrDefault(node => node.Id == owner.profile?.NodeId)
                    ?? owner.nodes.FirstOrDefault(node => node.Id == owner.selectedNodeId);
                if (node != null)
                {
                    if (BuildConfiguration.Current.AnyTLSOnly)
                        owner.RefreshNodeLatenciesAsync(false);
                    else
                    {
                        var home = owner.viewModel.Home;
                        owner.probes++;
                        var latency = await ControlPlaneClient.MeasureLatencyAsync(node);
                        node.LatencyMs = latency;
                        owner.viewModel.NodeLatency = latency is { } measured ? $"{measured} ms" : "— ms";
                        // Only successful probes enter the 10-sample window. Loss is counted
                        // against all probes. Example: samples 40 and 60 give a mean of 50 and a
                        // jitter of 10. One loss in 4 probes gives 25%.
                        if (latency is { } lost) owner.latencySamples.Enqueue(lost);
                        else owner.lostProbes++;
                        while (owner.latencySamples.Count > 10) owner.latencySamples.Dequeue();
                        var average = owner.latencySamples.Count == 0 ? 0.0 :
                            owner.latencySamples.Average();
                        var jitter = owner.latencySamples.Count < 2 ? 0.0 :
                            owner.latencySamples.Average(value => Math.Abs(value - average));
                        home.Quality = latency is { } value
                            ? $"{value} ms / {jitter:F0} ms" : "— ms";
                        home.PacketLoss = $"{(owner.probes == 0 ? 0 : owner.lostProbes * 100.0 / owner.probes):F0}%";
                    }
                }
            }
            // Usage refreshes every 10th tick. The counter resets only when a session exists.
            if (++owner.usageRefreshTicks >= 10 && owner.authSession != null)
            {
                owner.usageRefreshTicks = 0;
                if (BuildConfiguration.Current.AnyTLSOnly)
                {
                    // Skipped while a usage refresh is already running. The captured generation is
                    // passed along.
                    if (!owner.usageRefreshRunning)
                        _ = owner.RefreshConnectedUsageAsync(
                            owner.authSession, generation);
                }
                else
                {
                    var (entitlement, subscription, days, devices, _) =
                        await owner.controlPlane.UsageAsync(owner.authSession, true);
                    owner.entitlement = entitlement;
                    owner.subscription = subscription;
                    owner.RenderUsageDetails(days, devices);
                    owner.RenderEntitlement();
                }
            }
            // Early returns above skip the tray update.
            owner.UpdateTray();
        }
        catch (Exception exception) { DiagnosticLog.Write("connection.stats-refresh", exception); }
        finally { owner.statsRefreshRunning = false; }
    }
}
