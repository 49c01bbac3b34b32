/*
 * Covers the session and verification side of the main window: refreshing one node's latency from
 * its card, running control-plane calls with a session that is refreshed when near expiry or
 * rejected, the periodic session and entitlement check, probing the tunnel after connecting, and
 * gating on the traffic telemetry disclosure. RefreshSessionIfNeededAsync calls
 * HeartbeatWithTransientRetryAsync, which goes through WithAuthenticatedAsync, which may call
 * RefreshAuthenticationAsync. Shared state includes authSession, entitlement and
 * connectionIntentGeneration. Methods read the generation before an await and compare it
 * afterwards, so results from a connect or disconnect that has since been superseded are dropped.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private async void RefreshNodeLatency_Click(object? sender, RoutedEventArgs e)
    {
        // The toggle card is itself a button. This status affordance must
        // refresh only this node and must not select or connect it.
        e.Handled = true;
        if (sender is not Button { DataContext: NodeView node } button || !node.Available)
        {
            return;
        }

        // Read before the measurement so a result that arrives after the user has started or ended
        // a connection is thrown away at the check below.
        var intent = Volatile.Read(ref connectionIntentGeneration);
        if (BuildConfiguration.Current.AnyTLSOnly)
        {
            latencyBatchGeneration++;
        }

        // SetCurrentValue disables the button without replacing any binding on IsEnabled, and it
        // stops repeated clicks from starting overlapping measurements.
        button.SetCurrentValue(IsEnabledProperty, false);
        button.ToolTip = L("HttpMeasuringLatency");
        try
        {
            var latency = await MeasureNodeLatencyAsync(node);
            if (intent != Volatile.Read(ref connectionIntentGeneration)
                || CurrentLatencyNode(node) is not { } target)
            {
                return;
            }

            // In AnyTLSOnly builds a failed measurement keeps the last known latency; in other
            // builds null is written and clears the shown value.
            if (BuildConfiguration.Current.AnyTLSOnly && latency is null)
            {
                return;
            }

            target.LatencyMs = latency;
            RenderSelectedNode();
        }
        catch (Exception error) when (BuildConfiguration.Current.AnyTLSOnly)
        {
            DiagnosticLog.Write("nodes.unified-delay", error);
        }
        catch (Exception error)
        {
            ShowError(error);
        }
        finally
        {
            // Availability is read again here because it may have changed during the await; the
            // tooltip goes back to a resource reference, replacing the fixed string set before
            // measuring.
            button.SetCurrentValue(IsEnabledProperty, node.Available);
            button.SetResourceReference(ToolTipProperty, "HttpRefreshLatency");
        }
    }

    /// <summary>
    /// Refreshes first when the access token expires within 30 seconds (expiry at 12:00:20 with the
    /// clock at 12:00:00 leaves 20, which is at most 30, so it refreshes), then retries the
    /// operation exactly once if it fails with AuthRequired; a second AuthRequired propagates to
    /// the caller.
    /// </summary>
    private async Task<T> WithAuthenticatedAsync<T>(Func<AuthSession, Task<T>> operation)
    {
        // This throw is outside the retry below, so a missing session reaches the caller directly.
        var session = authSession ?? throw new InvalidOperationException("AuthRequired");
        if (session.AccessExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
        {
            session = await RefreshAuthenticationAsync(session);
        }

        try
        {
            return await operation(session);
        }
        catch (InvalidOperationException error) when (error.Message == "AuthRequired")
        {
            DiagnosticLog.Write("connection.auth-refresh", error);
            session = await RefreshAuthenticationAsync(session);
            return await operation(session);
        }
    }

    /// <summary>
    /// Serialized by sessionRefreshGate. A caller that waited while another refreshed sees a
    /// different access token and gets that session back with no network call; a sign-out or a
    /// change of user or device cancels it instead.
    /// </summary>
    private async Task<AuthSession> RefreshAuthenticationAsync(AuthSession previous)
    {
        await sessionRefreshGate.WaitAsync();
        try
        {
            var current = authSession ?? throw new OperationCanceledException();
            if (current.UserId != previous.UserId || current.DeviceId != previous.DeviceId)
            {
                throw new OperationCanceledException();
            }

            if (!string.Equals(current.AccessToken, previous.AccessToken, StringComparison.Ordinal))
            {
                return current;
            }

            // Preserve the randomness across a crash/reopen of the same refresh token.
            if (current.RefreshRetryKey is null)
            {
                // The key is saved and published before the request, so a retry for the same
                // refresh token reuses it. 32 random bytes give 44 Base64 characters with one pad;
                // after trimming and swapping to URL-safe characters, 43 remain.
                current = current with
                {
                    RefreshRetryKey = Convert
                        .ToBase64String(RandomNumberGenerator.GetBytes(32))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_')
                };
                sessions.Save(current);
                authSession = current;
            }

            // The stored session can change during the request, so a changed refresh token or a
            // sign-out cancels the refresh rather than overwriting newer state.
            var refreshed = await controlPlane.RefreshAsync(current);
            var latest = authSession;
            if (latest is null || latest.RefreshToken != current.RefreshToken)
            {
                throw new OperationCanceledException();
            }

            // A response for another user or device is not saved and is reported as the control
            // plane being unavailable.
            if (refreshed.UserId != latest.UserId || refreshed.DeviceId != latest.DeviceId)
            {
                throw new InvalidOperationException("ControlPlaneUnavailable");
            }

            // Email and ReferralCode come from the stored session, replacing the values in the
            // refresh response.
            refreshed = refreshed with
            {
                Email = latest.Email,
                ReferralCode = latest.ReferralCode,
            };
            sessions.Save(refreshed);
            authSession = refreshed;
            return refreshed;
        }
        finally
        {
            // Released in finally so a failed refresh does not block later callers.
            sessionRefreshGate.Release();
        }
    }

    /// <summary>
    /// Runs on the 30-second timer: tokens expiring within a minute are refreshed, and while
    /// connected the heartbeat confirms the entitlement, so a refused one blocks the tunnel and an
    /// unconfirmed one (ControlPlaneUnavailable) starts recovery. An expired session signs out
    /// after the tunnel stops; other failures are only logged and the next tick tries again.
    /// </summary>
    private async Task RefreshSessionIfNeededAsync()
    {
        // A tick that arrives while an earlier one is still running is skipped.
        if (sessionRefreshRunning || exitRequested || authSession is not { } session)
        {
            return;
        }

        sessionRefreshRunning = true;
        var intent = Volatile.Read(ref connectionIntentGeneration);
        try
        {
            // This 60-second window is wider than the 30 seconds used by WithAuthenticatedAsync,
            // so the timer refreshes before calls would have to.
            if (session.AccessExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(60))
            {
                await RefreshAuthenticationAsync(session);
            }

            if (!BuildConfiguration.Current.AnyTLSOnly || state.Current != ConnectionState.Connected || connectionRequestRunning)
            {
                return;
            }

            EntitlementView verified;
            try { verified = await HeartbeatWithTransientRetryAsync(intent); }
            catch (InvalidOperationException error) when (error.Message == "ControlPlaneUnavailable"
                && intent == Volatile.Read(ref connectionIntentGeneration) && state.Current == ConnectionState.Connected)
            {
                // An entitlement the heartbeat could not confirm in time ends the running session:
                // recovery blocks traffic until a new connect confirms access, or disconnects.
                DiagnosticLog.Write("account.session-refresh", error);
                await RecoverUnexpectedExitAsync("ControlPlaneUnavailable");
                return;
            }
            // Discards the verified entitlement if the connection intent or state changed while
            // the heartbeat ran.
            if (intent != Volatile.Read(ref connectionIntentGeneration) || state.Current != ConnectionState.Connected)
            {
                return;
            }

            entitlement = verified;
            RenderEntitlement();
        }
        catch (Exception error) when (intent == Volatile.Read(ref connectionIntentGeneration)
            && (error is ConnectionEntitlementDeniedException || ConnectionStateMachine.EndsAccess(error.Message)))
        {
            // The intent condition in the filter sends errors from a superseded intent to the
            // log-only catch below instead of blocking the tunnel.
            await BlockConnectedTunnelAsync(error.Message);
        }
        catch (InvalidOperationException error) when (error.Message == "AuthRequired" && intent == Volatile.Read(ref connectionIntentGeneration))
        {
            DiagnosticLog.Write("account.session-refresh", error);
            if (ConnectionStateMachine.RequiresDisconnect(state.Current))
            {
                await DisconnectAsync();
            }
            sessions.Clear();
            ResetAccountUI();
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("account.session-refresh", error);
        }
        finally
        {
            // Cleared in finally so the next tick can run even after an exception.
            sessionRefreshRunning = false;
        }
    }

    private readonly TunnelAdapter adapter = new();

    /// <summary>
    /// Probes reachability through the tunnel, or through the local proxy when proxyPort is given,
    /// against two hosts. The preferred host gets a head start of 150 ms at startup, else 500 ms,
    /// and passing within it ends the check. Otherwise the other host races it, and the host that
    /// passed on this slower path is remembered per mode as the next preferred one.
    /// </summary>
    private async Task VerifyTunnelConnectivityAsync(int? proxyPort = null, bool startup = false, CancellationToken cancellationToken = default)
    {
        var preferred = proxyPort is null ? preferredTunnelVerification : preferredProxyVerification;
        // Any preferred value other than cp.cloudflare.com makes cp.cloudflare.com the alternate.
        var alternate = preferred == "cp.cloudflare.com" ? "www.gstatic.com" : "cp.cloudflare.com";
        var tunnelAddress = IPAddress.Parse("10.89.0.1");
        var tunnelDns = new IPEndPoint(IPAddress.Parse("10.89.0.2"), 53);
        // The linked source lets the losing probe be cancelled without cancelling the caller's
        // token.
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        async Task<bool> ProbeAsync(string url) =>
            await adapter.VerifyTunnelAsync(
                tunnelAddress,
                tunnelDns,
                proxyPort,
                url,
                cancel.Token);

        var primary = ProbeAsync(preferred);
        var headStart = Task.Delay(startup ? 150 : 500, cancel.Token);
        if (ReferenceEquals(await Task.WhenAny(primary, headStart), primary) && await primary)
        {
            cancel.Cancel();
            DiagnosticLog.Write("connection.tunnel-health-passed");
            return;
        }

        var backup = ProbeAsync(alternate);
        var first = await Task.WhenAny(primary, backup);
        var passed = await first;
        // If the first probe to finish failed, the other decides: primary finishing first with
        // false makes backup the winner, and its result is awaited.
        var winner = passed
            ? first
            : ReferenceEquals(first, primary) ? backup : primary;
        passed = await winner;
        cancel.Cancel();
        // Both probes are awaited after cancellation so neither outlives this method.
        await Task.WhenAll(primary, backup);
        // Caller cancellation takes priority over the pass or fail result.
        cancellationToken.ThrowIfCancellationRequested();
        if (!passed)
        {
            throw new InvalidOperationException("TunnelConnectivityFailed");
        }

        if (proxyPort is null)
        {
            preferredTunnelVerification = ReferenceEquals(winner, primary) ? preferred : alternate;
        }
        else
        {
            preferredProxyVerification = ReferenceEquals(winner, primary) ? preferred : alternate;
        }
        DiagnosticLog.Write("connection.tunnel-health-passed");
    }

    /// <summary>
    /// Retries a ControlPlaneUnavailable heartbeat once, after 750 ms and with fresh connections.
    /// When already connected in an AnyTLSOnly build, it rethrows unless the failure was not a
    /// secure-connection error and both entitlement and access token outlive 45 seconds; an
    /// entitlement expiring in 30 seconds fails that check and ends the session.
    /// </summary>
    private async Task<EntitlementView> HeartbeatWithTransientRetryAsync(
        long intentGeneration,
        CancellationToken cancellationToken = default)
    {
        // Captured before the first attempt so a state change during it does not alter the retry
        // decision.
        var alreadyConnected = BuildConfiguration.Current.AnyTLSOnly && state.Current == ConnectionState.Connected;
        try
        {
            return await ConfirmedHeartbeatAsync();
        }
        catch (InvalidOperationException error) when (error.Message == "ControlPlaneUnavailable")
        {
            if (alreadyConnected)
            {
                var graceDeadline = DateTimeOffset.UtcNow.AddSeconds(45);
                // A secure-connection failure, or an entitlement or session that does not
                // outlive the grace deadline, ends the session instead of retrying.
                if (!(error.InnerException is not HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError }
                    && entitlement is { Allowed: true, ExpiresAt: { } expiresAt }
                    && expiresAt > graceDeadline
                    && authSession is { } session
                    && session.AccessExpiresAt > graceDeadline))
                {
                    throw;
                }
            }

            // Two sub-second bounded attempts bridge short bootstrap startup
            // race windows without materially extending a runtime route outage.
            await Task.Delay(750, cancellationToken);
            // Stops if the connection intent changed during the delay, rather than heartbeating
            // for an abandoned intent.
            if (intentGeneration != Volatile.Read(ref connectionIntentGeneration))
            {
                throw new OperationCanceledException();
            }

            // Discard a stalled keep-alive/HTTP2 socket; the retry still fails
            // closed if either direct bootstraps or the tunnel is unavailable.
            controlPlane.ResetConnections(false);
            return await ConfirmedHeartbeatAsync();
        }

        // AnyTLSOnly builds call the heartbeat endpoint and others the entitlement query. A
        // refusal throws ConnectionEntitlementDeniedException, which the ControlPlaneUnavailable
        // filter above does not catch, so refusals are never retried.
        async Task<EntitlementView> ConfirmedHeartbeatAsync()
        {
            var verified = await WithAuthenticatedAsync(session =>
                BuildConfiguration.Current.AnyTLSOnly
                    ? controlPlane.HeartbeatAsync(session)
                    : controlPlane.EntitlementAsync(session));
            // The heartbeat is validated before its result is returned: a refusal throws with the
            // server's reason.
            if (!verified.Allowed)
            {
                throw new ConnectionEntitlementDeniedException(verified.Reason, true);
            }
            return verified;
        }
    }

    /// <summary>
    /// Returns true when connecting may proceed; returns false after showing the telemetry panel
    /// when the disclosure is not yet acknowledged. AnyTLSOnly builds skip the server query.
    /// </summary>
    private async Task<bool> EnsureTrafficTelemetryAcknowledgedAsync()
    {
        if (authSession is null)
        {
            throw new InvalidOperationException("AuthRequired");
        }
        if (BuildConfiguration.Current.AnyTLSOnly)
        {
            return true;
        }

        var disclosure = await WithAuthenticatedAsync(session =>
            controlPlane.TrafficTelemetryDisclosureAsync(session));
        if (disclosure.Acknowledged)
        {
            // Clearing the pending disclosure makes the privacy link fall back to the configured
            // URL.
            pendingTelemetryDisclosure = null;
            TelemetryPanel.Visibility = Visibility.Collapsed;
            return true;
        }

        pendingTelemetryDisclosure = disclosure;
        // Hides error text left from an earlier attempt before the panel is shown again.
        TelemetryErrorText.Visibility = Visibility.Collapsed;
        TelemetryPanel.Visibility = Visibility.Visible;
        TelemetryPanel.BringIntoView();
        return false;
    }

    /// <summary>
    /// Uses the disclosure's privacy URL when TrustedWebUrl.Resolve returns one, otherwise the
    /// configured URL; UseShellExecute is needed for the shell to open the link in the default
    /// handler.
    /// </summary>
    private void TelemetryPrivacy_Click(object sender, RoutedEventArgs args)
    {
        var privacyUrl = TrustedWebUrl.Resolve(pendingTelemetryDisclosure?.PrivacyUrl)
            ?? BuildConfiguration.Current.Privacy;
        if (privacyUrl is null)
        {
            ShowMessage(L("LegalUnavailable"), true);
            return;
        }

        Process.Start(new ProcessStartInfo(privacyUrl.AbsoluteUri) { UseShellExecute = true });
    }
}
