/*
 * Handles tray menu mode changes and runs the periodic connection monitor for the main window. A
 * tray item's string Tag selects either a connection mode, which can change only while
 * disconnected, or a routing mode. A changed value is applied through ApplyRoutingSettingsAsync as
 * a modified copy of the current settings. While reconnecting, MonitorConnection paces recovery
 * attempts and disconnects when recovery is impossible or has timed out. While connected, it
 * refreshes duration, traffic totals and rates, latency figures and usage, and passes a
 * non-connected core status to RecoverUnexpectedExitAsync. Fields such as statsRefreshRunning,
 * connectionIntentGeneration and the previous-sample counters carry state from one tick to the
 * next.
 */
using System.Windows;
using Torvero.App.Models;
using Torvero.App.Services;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private async void TrayMenuItem_Click(object sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem { Tag: string mode } &&
            CanChangeHomeMode)
        {
            // Only "tun" and "systemProxy" count as connection modes; any other tag is written to
            // Mode instead.
            var connectionMode = mode is "tun" or "systemProxy";
            if (connectionMode && state.Current != ConnectionState.Disconnected)
                return;
            var before = routingSettings.Read();
            // Nothing is applied when the tag already matches the stored value, so clicking the
            // current mode does nothing.
            if (mode != (connectionMode ? before.ConnectionMode : before.Mode))
                await ApplyRoutingSettingsAsync(before, connectionMode
                    ? before with { ConnectionMode = mode }
                    : before with { Mode = mode });
        }
    }
    private async Task MonitorConnection()
    {
        if (state.Current == ConnectionState.Reconnecting)
        {
            if (!handlingUnexpectedExit)
            {
                // When AnyTLSOnly is set, a recovery path must be refreshed first. If that fails,
                // the branch still runs when recovery is impossible, so the connection is torn
                // down instead of waiting indefinitely.
                var recoveryPathReady = !BuildConfiguration.Current.AnyTLSOnly || RefreshRecoveryPath();
                if (!connectionRequestRunning && (recoveryPathReady || !CanRecoverConnection()))
                {
                    var recoveryTimedOut = BuildConfiguration.Current.AnyTLSOnly &&
                        RecoveryTimeRemaining <= TimeSpan.Zero;
                    if (!recoveryTimedOut && CanRecoverConnection())
                    {
                        var now = DateTimeOffset.UtcNow;
                        // Without AnyTLSOnly, the network hash is read on each tick. A null hash
                        // blocks the attempt, and a hash that differs from physicalNetwork allows
                        // an attempt before the backoff time. With AnyTLSOnly, network equals
                        // physicalNetwork, so only the time gate applies.
                        var network = BuildConfiguration.Current.AnyTLSOnly
                            ? physicalNetwork : NetworkIdentity.CurrentHash();
                        if ((network != null || BuildConfiguration.Current.AnyTLSOnly) &&
                            (now >= nextRecoveryAttempt ||
                             (network != null && network != physicalNetwork)))
                        {
                            physicalNetwork = network ?? physicalNetwork;
                            reconnectAttempt++;
                            var recoveryGeneration = Volatile.Read(ref connectionIntentGeneration);
                            await RunConnectionUiOperationAsync(async () =>
                                await ConnectReplacementAsync());
                            // The next backoff is scheduled only if no new connection intent
                            // arrived during the attempt, the state is still Reconnecting, and
                            // reconnectAttempt is still above zero.
                            if (recoveryGeneration == Volatile.Read(ref connectionIntentGeneration) &&
                                state.Current == ConnectionState.Reconnecting &&
                                reconnectAttempt > 0)
                                nextRecoveryAttempt = DateTimeOffset.UtcNow
                                    .AddSeconds(ConnectionStateMachine.ReconnectDelay(reconnectAttempt));
                        }
                        // Returning here skips the disconnect below, even when the attempt was
                        // held back by the gates on this tick.
                        return;
                    }
                    if (recoveryTimedOut)
                        DiagnosticLog.Write("connection.recovery-timeout");
                    // This is reached when recovery timed out or CanRecoverConnection is false.
                    await DisconnectAsync();
                }
            }
            return;
        }
        if (connectionStartedAt == null || statsRefreshRunning ||
            connectionRequestRunning || handlingUnexpectedExit) return;
        if (BuildConfiguration.Current.AnyTLSOnly && reconnectEligible)
        {
            var now = DateTimeOffset.UtcNow;
            var physicalUplink = NetworkIdentity.CurrentUplink();
            // A gap of more than 10 seconds since the previous tick, or a changed uplink, forces
            // an awaited health check and skips the stats refresh for this tick.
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
            // Otherwise, a background health check runs every 15 seconds, shortened to 5 while
            // healthFailureSince is set.
            if (!healthCheckRunning && now - lastHealthCheck >= TimeSpan.FromSeconds(healthFailureSince == null ? 15 : 5))
                _ = CheckConnectionHealthAsync();
        }
        statsRefreshRunning = true;
        // Generation and start time are captured before the await so that, with AnyTLSOnly, a
        // status belonging to a replaced connection can be discarded.
        var generation = Volatile.Read(ref connectionIntentGeneration);
        var startedAt = connectionStartedAt;
        try
        {
            var status = await tunnelService.StatusAsync();
            if (BuildConfiguration.Current.AnyTLSOnly &&
                (generation != Volatile.Read(ref connectionIntentGeneration) ||
                 startedAt != connectionStartedAt)) return;
            tunnelServiceAvailable = true;
            if (status.State != "connected")
            {
                // The timer is stopped before recovery so that further ticks do not run while the
                // exit is being handled.
                timer.Stop();
                await RecoverUnexpectedExitAsync("CoreNotRunning");
                return;
            }
            var elapsed = DateTimeOffset.UtcNow - connectionStartedAt!.Value;
            // Hours do not wrap at 24: 26 h 5 min 7 s shows as 26:05:07.
            viewModel.Home.Duration = $"{(int)elapsed.TotalHours:00}:{elapsed:mm\\:ss}";
            var totals = BuildConfiguration.Current.AnyTLSOnly
                ? status.UploadBytes is { } upload && status.DownloadBytes is { } download
                    ? ((long, long)?)(upload, download) : null
                : await statsReader.ReadAsync();
            if (totals is { } current)
            {
                viewModel.Home.Upload = FormatBytes(current.Item1);
                viewModel.Home.Download = FormatBytes(current.Item2);
                var now = DateTimeOffset.UtcNow;
                // A rate needs a previous sample. With AnyTLSOnly, counters that went down also
                // show dashes for that tick rather than a rate.
                if (previousStatsAt is { } previous &&
                    (!BuildConfiguration.Current.AnyTLSOnly ||
                     current.Item1 >= previousUpload &&
                     current.Item2 >= previousDownload))
                {
                    // Elapsed time is floored at 0.1 s to avoid dividing by zero. For example,
                    // upload rising from 1,000,000 to 3,000,000 bytes over 2 s gives 1,000,000
                    // bytes per second before FormatBytes; a drop is clamped to 0.
                    var seconds = Math.Max(.1,
                        (now - previousStatsAt.Value).TotalSeconds);
                    viewModel.Home.UploadRate = FormatBytes((long)Math.Max(0,
                        (current.Item1 - previousUpload) / seconds)) + "/s";
                    viewModel.Home.DownloadRate = FormatBytes((long)Math.Max(0,
                        (current.Item2 - previousDownload) / seconds)) + "/s";
                    viewModel.Home.Speed =
                        $"↑ {viewModel.Home.UploadRate} · ↓ {viewModel.Home.DownloadRate}";
                }
                else
                {
                    viewModel.Home.Speed = "—";
                    viewModel.Home.UploadRate = viewModel.Home.DownloadRate = "—";
                }
                // The current totals become the baseline even when no rate was shown, so the next
                // tick can compute one.
                previousUpload = current.Item1;
                previousDownload = current.Item2;
                previousStatsAt = now;
            }
            else
            {
                viewModel.Home.Speed = "—";
                viewModel.Home.UploadRate = viewModel.Home.DownloadRate = "—";
                // Clearing previousStatsAt makes the next available totals start a fresh baseline
                // instead of spanning the gap.
                previousStatsAt = null;
            }
            // Runs on every fifth tick, when the counter is 0 or 5 within a usage cycle.
            if (usageRefreshTicks % 5 == 0)
            {
                // The profile's node is preferred, with the selected node as the fallback.
                var node = nodes.FirstOrDefault(node => node.Id == profile?.NodeId)
                    ?? nodes.FirstOrDefault(node => node.Id == selectedNodeId);
                if (node != null)
                {
                    if (BuildConfiguration.Current.AnyTLSOnly)
                        RefreshNodeLatenciesAsync(false);
                    else
                    {
                        var home = viewModel.Home;
                        probes++;
                        var latency = await ControlPlaneClient.MeasureLatencyAsync(node);
                        node.LatencyMs = latency;
                        viewModel.NodeLatency = latency is { } measured ? $"{measured} ms" : "— ms";
                        if (latency is { } sample) latencySamples.Enqueue(sample);
                        else lostProbes++;
                        while (latencySamples.Count > 10) latencySamples.Dequeue();
                        var average = latencySamples.Count == 0 ? 0.0 :
                            latencySamples.Average();
                        // Jitter is the mean absolute deviation from the average: samples 40 and
                        // 60 give an average of 50 and a jitter of 10. Packet loss with 1 lost
                        // probe out of 4 reads 25%.
                        var jitter = latencySamples.Count < 2 ? 0.0 :
                            latencySamples.Average(value => Math.Abs(value - average));
                        home.Quality = latency is { } value
                            ? $"{value} ms / {jitter:F0} ms" : "— ms";
                        home.PacketLoss = $"{(probes == 0 ? 0 : lostProbes * 100.0 / probes):F0}%";
                    }
                }
            }
            // The counter resets only when a session exists. Usage is therefore fetched on the
            // tenth tick, or on the first tick after a session appears once the counter has passed
            // 10.
            if (++usageRefreshTicks >= 10 && authSession != null)
            {
                usageRefreshTicks = 0;
                if (BuildConfiguration.Current.AnyTLSOnly)
                {
                    // With AnyTLSOnly, usage refreshes in the background, tagged with the
                    // generation captured earlier, and a refresh already in flight is not started
                    // again.
                    if (!usageRefreshRunning)
                        _ = RefreshConnectedUsageAsync(
                            authSession, generation);
                }
                else
                {
                    var (entitlement, subscription, days, devices, _) =
                        await controlPlane.UsageAsync(authSession, true);
                    this.entitlement = entitlement;
                    this.subscription = subscription;
                    RenderUsageDetails(days, devices);
                    RenderEntitlement();
                }
            }
            UpdateTray();
        }
        catch (Exception exception) { DiagnosticLog.Write("connection.stats-refresh", exception); }
        finally { statsRefreshRunning = false; }
    }
}
