/*
 * Keeps a connected tunnel healthy, turns failures into timed recovery, shows errors and messages,
 * and draws the usage trend chart. A health check verifies the tunnel. A path change, or a failure
 * that lasts 15 seconds, calls RecoverUnexpectedExitAsync, which arms the tunnel service, sets
 * Reconnecting and starts the timer. RefreshRecoveryPath restarts the two-minute recovery clock
 * when the uplink changes. connectionIntentGeneration is shared state: each async step reads it
 * before awaiting and abandons its work if it changed meanwhile. RenderUsageTrend filters daily
 * usage to the chosen period and builds the grid, line, area and marker geometries.
 */
using System.Globalization;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Torvero.App.Models;
using Torvero.App.Services;
using System.Net.NetworkInformation;

namespace Torvero.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// A success clears the failure timestamp. The first failure only records when it began, and a
    /// later failure at least 15 seconds after that starts recovery. For example, failures at 0 s
    /// and 10 s keep waiting, while one at 15 s recovers. A path change recovers on its first
    /// failure.
    /// </summary>
    private async Task CheckConnectionHealthAsync(bool pathChanged = false)
    {
        // NetworkAvailabilityChanged reads this flag so it never starts a second check while one
        // is running; the finally block clears it on every exit.
        healthCheckRunning = true;
        var intent = Volatile.Read(ref connectionIntentGeneration);
        lastHealthCheck = DateTimeOffset.UtcNow;
        try
        {
            // Only systemProxy mode asks verification to include the local proxy port; every other
            // mode passes null.
            var requiredLocalProxyPort = activeConnectionMode == "systemProxy" ? activeProxyPort : null;
            await VerifyTunnelConnectivityAsync(requiredLocalProxyPort);
            // A success that finishes after the intent changed, for example after Disconnect, must
            // not clear failure state that now belongs to a newer intent.
            if (intent == Volatile.Read(ref connectionIntentGeneration))
                healthFailureSince = null;
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("connection.health", error);
            
            // If the intent changed (user clicked Disconnect), or the state changed elsewhere, stop all recovery logic
            if (intent != Volatile.Read(ref connectionIntentGeneration) || state.Current != ConnectionState.Connected) return;
            // The ??= keeps the earliest failure time, so repeated failures do not push the
            // 15-second deadline back.
            if (pathChanged || (healthFailureSince is {} since && DateTimeOffset.UtcNow - since >= TimeSpan.FromSeconds(15)))
                await RecoverUnexpectedExitAsync("NodeUnavailable");
            else
                healthFailureSince ??= lastHealthCheck;
        }
        finally
        {
            healthCheckRunning = false;
        }
    }

    /// <summary>
    /// Raised on a thread-pool thread, so the work moves to the UI thread. A network that comes
    /// back checks a connected tunnel at once as a path change, or tries auto-connect while idle;
    /// a lost network is left to the per-second tick.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) =>
        Dispatcher.InvokeAsync(async () =>
        {
            // Both directions are logged, but only a returning network leads to any action below.
            DiagnosticLog.Write(e.IsAvailable ? "network.available" : "network.unavailable");
            if (!e.IsAvailable || exitRequested) return;
            try
            {
                // The check is skipped while a health check or a connection request is already
                // running, so two checks never overlap.
                if (state.Current == ConnectionState.Connected && reconnectEligible && !healthCheckRunning && !connectionRequestRunning)
                    await CheckConnectionHealthAsync(true);
                else if (state.Current == ConnectionState.Disconnected)
                    await TryAutoConnectAsync("network");
            }
            catch (Exception error) { DiagnosticLog.Write("network.change", error); }
        });

    /// <summary>
    /// Recovery needs a signed-in session and no pending exit. In AnyTLSOnly builds it also needs
    /// reconnect eligibility. Routing settings must have AutoReconnect on and a mode other than
    /// "direct".
    /// </summary>
    private bool CanRecoverConnection() => authSession is not null && !exitRequested
        && (!BuildConfiguration.Current.AnyTLSOnly || reconnectEligible)
        && routingSettings.Read() is { AutoReconnect: true, Mode: not "direct" };

    /// <summary>
    /// RestartRecoveryWindow receives the time since the previous tick along with the current and
    /// previous uplink identity. When it returns true, the recovery clock, next attempt time and
    /// attempt counter reset. A live connection attempt is then bounded by RecoveryWindow. The
    /// method returns whether any uplink exists.
    /// </summary>
    private bool RefreshRecoveryPath()
    {
        var timestamp = DateTimeOffset.UtcNow;
        var elapsed = timestamp - lastConnectionTick;
        lastConnectionTick = timestamp;
        var network = NetworkIdentity.CurrentUplink();
        var hasUplink = network is not null;
        if (ConnectionStateMachine.RestartRecoveryWindow(hasUplink, waitingForRecoveryNetwork, elapsed,
                network, physicalNetwork))
        {
            recoveryBegan = Stopwatch.GetTimestamp();
            nextRecoveryAttempt = timestamp;
            reconnectAttempt = 0;
            var recoveryCancellation = connectionCancellation;
            // CancelAfter is applied only to a source that exists and is not already cancelled.
            if (recoveryCancellation is not null && !recoveryCancellation.IsCancellationRequested)
                recoveryCancellation.CancelAfter(RecoveryWindow);
        }
        // These fields are updated after the decision so the next tick compares against this
        // tick's network.
        waitingForRecoveryNetwork = !hasUplink;
        physicalNetwork = network;
        return hasUplink;
    }

    /// <summary>
    /// The time automatic recovery has from its start, or from the uplink's return, before it gives
    /// up and disconnects; it also bounds the attempt running at that start. Two minutes cover the
    /// backoff up to its 30-second step, e.g. attempts near 0, 2, 7, 17, 37, 67 and 97 seconds.
    /// </summary>
    private static readonly TimeSpan RecoveryWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// While waiting for the network the full window remains; otherwise the window shrinks by
    /// Stopwatch time since recoveryBegan, e.g. 75 seconds left at 45 seconds in. It is zero when
    /// recovery has not begun and becomes negative once the window has passed.
    /// </summary>
    private TimeSpan RecoveryTimeRemaining =>
        waitingForRecoveryNetwork
            ? RecoveryWindow
            : recoveryBegan is { } began
                ? RecoveryWindow - Stopwatch.GetElapsedTime(began)
                : TimeSpan.Zero;

    /// <summary>
    /// If recovery is not allowed, this disconnects. In non-AnyTLSOnly builds, once the state is
    /// Idle, it also shows the reason as an error. Otherwise it arms the tunnel service, marks the
    /// control plane as recovering, resets its connections, moves to Reconnecting and starts the
    /// timer. handlingUnexpectedExit stops a second call from entering while one is in progress.
    /// </summary>
    private async Task RecoverUnexpectedExitAsync(string reason = "CoreNotRunning")
    {
        if (handlingUnexpectedExit || state.Current == ConnectionState.Disconnecting) return;
        if (!CanRecoverConnection()) { await DisconnectAsync(); if (!BuildConfiguration.Current.AnyTLSOnly && state.Current == ConnectionState.Idle) ShowError(new InvalidOperationException(reason)); return; }
        handlingUnexpectedExit = true;
        reconnectFailureCode = reason;
        // In AnyTLSOnly builds a Connected tunnel bumps the generation, so work that captured the
        // old value, such as a running health check, stands down. Other cases read the current
        // value unchanged.
        var intent = BuildConfiguration.Current.AnyTLSOnly && state.Current == ConnectionState.Connected
            ? Interlocked.Increment(ref connectionIntentGeneration)
            : Volatile.Read(ref connectionIntentGeneration);
        // Only the first failure of a recovery sets the clock; later calls keep the original start
        // so the window is not extended.
        if (recoveryBegan is null)
        {
            if (BuildConfiguration.Current.AnyTLSOnly)
                DiagnosticLog.Write("connection.recovery-start", new InvalidOperationException(reason));
            recoveryBegan = Stopwatch.GetTimestamp();
            waitingForRecoveryNetwork = false;
            lastConnectionTick = nextRecoveryAttempt = DateTimeOffset.UtcNow;
        }
        try
        {
            await RequireTunnelServiceAsync(service => service.ArmAsync());
            // An intent change during the await, such as a user Disconnect, abandons recovery
            // before any state changes.
            if (intent != Volatile.Read(ref connectionIntentGeneration)) return;
            controlPlane.Recovering = true;
            controlPlane.ResetConnections(true);
            if (state.Current == ConnectionState.Connecting) SetState(ConnectionState.Blocked);
            SetState(ConnectionState.Reconnecting);
            timer.Start();
        }
        catch (Exception guardError)
        {
            // A failure that arrives after the intent changed is ignored, because the newer intent
            // owns the state.
            if (intent != Volatile.Read(ref connectionIntentGeneration)) return;
            DiagnosticLog.Write("connection.recovery-guard", guardError);
            // Recovery is strict-only. Existing systemProxy has no manager/reconnect state; return to idle
            // rather than falsely remaining advertised Blocked with no retries or cleanup.
            if (BuildConfiguration.Current.AnyTLSOnly) { await DisconnectAsync(); return; }
            // In non-AnyTLSOnly builds the timer stops and the state becomes Blocked with a
            // readable message, so no retries follow.
            timer.Stop();
            SetState(ConnectionState.Blocked, FriendlyError(guardError));
        }
        finally
        {
            handlingUnexpectedExit = false;
            // Runs on every exit path, clearing the guard and refreshing whether a node with
            // availability can be selected.
            viewModel.Nodes.CanSelect = CanSelectNode && nodes.Any(item => item.Available);
        }
    }

    /// <summary>
    /// For AnyTLSOnly account refreshes, account details are marked unloaded. The data state
    /// becomes Loading when no entitlement is held yet, and Failed when one is.
    /// </summary>
    private void ShowError(Exception error, bool accountRefresh = false)
    {
        DiagnosticLog.Write("ui.operation", error);
        if (BuildConfiguration.Current.AnyTLSOnly && accountRefresh)
        {
            accountDetailsLoaded = false;
            remoteDataState = entitlement is null
                ? RemoteDataState.Loading
                : RemoteDataState.Failed;
            RenderEntitlement();
        }
        if (BuildConfiguration.Current.AnyTLSOnly && accountRefresh && error.Message == "ControlPlaneUnavailable")
        {
            // The unavailable notice replaces only a non-error banner or an earlier
            // account-refresh notice. It is not shown during connecting, reconnecting, blocked or
            // error states, so connection errors stay visible.
            if ((!viewModel.MessageIsError || accountRefreshMessageKey is not null)
                    && state.Current is not (ConnectionState.Connecting or ConnectionState.Reconnecting
                        or ConnectionState.Blocked or ConnectionState.Error))
                ShowMessage(L("AccountRefreshUnavailable"), true, "AccountRefreshUnavailable");
            return;
        }
        // Other errors go inline to the welcome form while authentication runs, to the auth banner
        // on the login panel, or to the shared banner.
        var message = FriendlyError(error);
        // Sign-in and welcome presentations that use the tunnel fail before entitlement is ever loaded.
        // Inline errors keep the entered data visible. Post-auth surfaces always use the shared banner.
        if (!accountRefresh
                && authenticationRunning
                && WelcomeRegistrationPanel.Visibility == Visibility.Visible)
        {
            WelcomeRegistrationErrorText.Text = message;
            WelcomeRegistrationError.Visibility = Visibility.Visible;
        }
        else if (LoginPanel.Visibility == Visibility.Visible)
        {
            // Preserve the stable failure code so RefreshAuthMessage can render the
            // current language, update its action on a language change, and dismiss
            // it when the user edits an input field.
            authErrorCode = error.Message;
            RefreshAuthMessage();
        }
        else
        {
            ShowMessage(message, true);
        }
    }

    /// <summary>
    /// The banner is built from the stored code rather than stored text, so calling this again
    /// re-renders it in the current language. The action label depends on the code: a
    /// password-reset link, a return to login, or retry.
    /// </summary>
    private void RefreshAuthMessage()
    {
        if (string.IsNullOrWhiteSpace(authErrorCode))
        {
            AuthMessageBanner.Visibility = Visibility.Collapsed;
            return;
        }
        AuthMessageText.Text = FriendlyError(new InvalidOperationException(authErrorCode));
        AuthMessageActionButton.Content = L(authErrorCode switch
        {
            "InvalidCredentials" or "PasswordSetupRequired" => "ForgotPassword",
            "AccountAlreadyExists" => "BackToLogin",
            _ => "Retry"
        });
        AuthMessageBanner.Visibility = Visibility.Visible;
    }

    private void HideAuthMessage()
    {
        authErrorCode = null;
        AuthMessageBanner.Visibility = Visibility.Collapsed;
    }

    private void AuthMessageAction_Click(object sender, RoutedEventArgs e)
    {
        // The code is read before HideAuthMessage clears it, and that value chooses the action.
        var code = authErrorCode;
        HideAuthMessage();
        if (code is "InvalidCredentials" or "PasswordSetupRequired")
            SetAuthFlow(AuthFlow.Reset, true);
        else if (code == "AccountAlreadyExists")
            SetAuthFlow(AuthFlow.Login, true);
        else
            EmailBox.Focus();
    }

    /// <summary>
    /// accountRefreshMessageKey is kept only in AnyTLSOnly builds and marks the banner as a
    /// replaceable account-refresh notice for ShowError. An empty or whitespace message hides the
    /// banner. Resource references let the brushes follow theme changes.
    /// </summary>
    private void ShowMessage(string message, bool error = false, string? accountRefreshKey = null)
    {
        accountRefreshMessageKey = BuildConfiguration.Current.AnyTLSOnly ? accountRefreshKey : null;
        viewModel.Message = message;
        viewModel.MessageVisible = !string.IsNullOrWhiteSpace(message);
        viewModel.MessageIsError = error;
        MessageText.Text = message;
        MessageBanner.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        MessageBanner.SetResourceReference(Border.BackgroundProperty, error ? "ErrorSurfaceBrush" : "CardBrush");
        MessageBanner.SetResourceReference(Border.BorderBrushProperty, error ? "ErrorBorderBrush" : "CardBorderBrush");
        MessageText.SetResourceReference(TextBlock.ForegroundProperty, error ? "ErrorTextBrush" : "TextBrush");
    }

    /// <summary>
    /// The exception message is treated as a stable code and mapped to localized text. Profile
    /// validation codes pass the code itself into the text, and any unlisted message gets the
    /// generic text rather than being shown raw.
    /// </summary>
    private static string FriendlyError(Exception error) => error.Message switch
    {
        "AuthRequired" => L("ErrorAuth"), "SubscriptionRequired" => L("ErrorSubscription"), "TrialExpired" => L("ErrorTrial"), "QuotaExceeded" => L("ErrorQuota"), "DeviceLimitExceeded" => L("ErrorDeviceLimit"), "AccountSuspended" => L("ErrorSuspended"),
        "TrafficRestricted" => L("ErrorTrafficRestricted"),
        "ControlPlaneUnavailable" => L("ErrorControl"), "ControlPlaneEncryptionError" => L("ErrorEncryption"),
        "RoutingModeUnavailable" => L("ErrorRoutingMode"),
        "RoutingRollbackFailed" => L("ErrorRoutingRollback"),
        "RoutingStateUnverified" => L("ErrorRoutingUnverified"),
        "SelectedNodeUnavailable" or "NodeUnavailable" => L("ErrorNode"), "AnyTLSShadowTLSUnavailable" => L("ErrorShadowTLS"), "TunnelServiceUnavailable" => L("ErrorTunnelService"), "PortableServiceRequired" => L("PortableServiceRequired"), "PortablePackageIncomplete" => L("PortablePackageIncomplete"),
        "WfpUnavailable" => L("ErrorTunnelService"), "SystemProxyUnavailable" => L("ErrorSystemProxy"), "TunnelConnectivityFailed" => L("ErrorTunnelConnectivity"), "ClientUpdateRequired" or "UpdateRequired" => L("ErrorUpdateRequired"),
        "DeviceLoginUnavailable" => L("DeviceLoginUnavailable"), "InvalidQRLoginCode" => L("QrInvalidCode"),
        "SupportUnavailable" => L("SupportUnavailable"),
        "PaymentPending" => L("CheckoutPending"),
        "OrderPriceChanged" => L("CheckoutPriceChanged"),
        "OrderUnavailable" => L("CheckoutOrderUnavailable"),
        "InvalidCredentials" => L("ErrorInvalidCredentials"),
        "PasswordSetupRequired" => L("ErrorPasswordSetup"),
        "InvalidPassword" => L("ErrorInvalidPassword"),
        "PasswordUnchanged" => L("ErrorPasswordUnchanged"),
        "AccountAlreadyExists" => L("ErrorAccountExists"),
        "InvalidVerificationCode" => L("ErrorCode"), "InvalidReferralCode" or "NotFound" or "Conflict" => L("ErrorInvalidReferral"), "RiskRejected" => L("ErrorRiskRejected"), "RateLimited" => L("ErrorRateLimited"), "TermsRequired" => L("ErrorTermsRequired"), "InvalidRoutingRules" => L("ErrorRoutingRules"), "InvalidProfileSchema" or "InvalidTunMtu" or "InvalidDnsResolvers" or "InvalidTlsLeafPin" or "InvalidProfileIdentity" or "InvalidProfileProtocol" or "InvalidNodeServerName" or "InvalidNodePort" or "InvalidControlPlaneProfile" or "InvalidProfileData" or "InvalidNodeAddress" or "InvalidTlsSpkiPins" => L("ErrorTunnelProfile", error.Message),
        _ => L("ErrorGeneric")
    };

    /// <summary>
    /// Any state not listed, including Error, gets the error label.
    /// </summary>
    private static string StateLabel(ConnectionState value) => value switch
    {
        ConnectionState.Idle => L("StateIdle"), ConnectionState.PermissionRequired => L("StatePermission"),
        ConnectionState.Connecting => L("StateConnecting"), ConnectionState.Connected => L("StateConnected"),
        ConnectionState.Reconnecting => L("StateReconnecting"), ConnectionState.Disconnecting => L("StateDisconnecting"),
        ConnectionState.Blocked => L("StateBlocked"), _ => L("StateError")
    };

    private static string MaskEmail(string email)
    {
        var at = email.IndexOf('@');
        // Keeps the first character and everything from '@' onward. A missing '@', or one at the
        // start, gives "***".
        return at <= 0 ? "***" : $"{email[0]}***{email[at..]}";
    }

    /// <summary>
    /// Uses decimal units, that is powers of 1000, in the current culture. GB starts at 990,000,000
    /// so values that would round to "1000.0 MB" read as GB. For example, 995,000,000 gives "1.0
    /// GB", 1,500,000 gives "1.5 MB" and 999 gives "999 B".
    /// </summary>
    private static string FormatBytes(long value)
    {
        if (value >= 1_000_000L)
        {
            if (value >= 990_000_000L) return string.Create(CultureInfo.CurrentCulture, $"{value / 1_000_000_000.0:F1} GB");
            return string.Create(CultureInfo.CurrentCulture, $"{value / 1_000_000.0:F1} MB");
        }
        if (value >= 1_000L) return string.Create(CultureInfo.CurrentCulture, $"{value / 1_000.0:F1} KB");
        return string.Create(CultureInfo.CurrentCulture, $"{value} B");
    }

    private void UsagePeriod_Click(object sender, RoutedEventArgs e)
    {
        // The month button selects 30 days and any other sender selects 7. ItemStatus exposes the
        // selection to UI automation.
        usageDays = sender == UsageMonthButton ? 30 : 7;
        AutomationProperties.SetItemStatus(UsageWeekButton, usageDays == 7 ? "Selected" : "");
        AutomationProperties.SetItemStatus(UsageMonthButton, usageDays == 30 ? "Selected" : "");
        UsageTrendHeading.SetResourceReference(TextBlock.TextProperty, usageDays == 7 ? "UsageTrend7" : "UsageTrend30");
        RenderUsageTrend();
    }

    private void UsagePlot_SizeChanged(object sender, SizeChangedEventArgs e) => RenderUsageTrend();

    private void UsageMetrics_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 360 px the three metrics stack in rows 0 to 2, each spanning all five columns. The
        // dividers are then hidden and spacing moves to top margins.
        var compact = e.NewSize.Width < 360;
        UsageFirstDivider.Visibility = UsageSecondDivider.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumnSpan(UsageUsedMetric, compact ? 5 : 1);
        Grid.SetColumn(UsageRemainingMetric, compact ? 0 : 2);
        Grid.SetColumn(UsageTotalMetric, compact ? 0 : 4);
        Grid.SetRow(UsageRemainingMetric, compact ? 1 : 0);
        Grid.SetRow(UsageTotalMetric, compact ? 2 : 0);
        Grid.SetColumnSpan(UsageRemainingMetric, compact ? 5 : 1);
        Grid.SetColumnSpan(UsageTotalMetric, compact ? 5 : 1);
        UsageRemainingMetric.Margin = UsageTotalMetric.Margin = compact ? new Thickness(0, 16, 0, 0) : new Thickness(0);
    }

    private void UsageColumns_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = e.NewSize.Width;
        // Below 620 px both cards take the full width and stack. Otherwise the device card gets
        // the width minus 380, clamped to 240–300, and the trend card takes the rest minus a 20 px
        // gap. For example, a width of 800 gives 300 and 480.
        var stacked = width < 620;
        UsageDeviceCard.Width = stacked ? width : Math.Clamp(width - 380, 240, 300);
        UsageTrendCard.Width = stacked ? width : width - UsageDeviceCard.Width - 20;
        UsageTrendCard.Margin = stacked ? new Thickness(0, 0, 0, 20) : new Thickness(0, 0, 20, 0);
    }

    private void RenderUsageTrend()
    {
        if (UsageChart is null) return;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // The period includes today, so 7 days start six days back; dates use UTC.
        var firstDay = today.AddDays(1 - usageDays);
        // An unparseable day becomes null, and the lifted comparisons below are false for null, so
        // that entry is dropped. Negative byte counts count as zero.
        var points = dailyUsage.Select(item => (
                day: DateOnly.TryParseExact(
                        item.Day,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedDay)
                    ? parsedDay : (DateOnly?)null,
                value: Math.Max(0, (double)item.UploadBytes) + Math.Max(0, (double)item.DownloadBytes)))
            .Where(item => item.day >= firstDay && item.day <= today)
            .ToArray();
        UsageChart.Visibility = points.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        UsageEmptyState.Visibility = points.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // With no data, or before the plot has a size, only the empty-state toggle applies.
        if (points.Length == 0 || UsagePlot.ActualWidth <= 0 || UsagePlot.ActualHeight <= 0) return;

        // The plot is inset 16 px on each side horizontally and 8 px vertically.
        var width = Math.Max(1, UsagePlot.ActualWidth - 32);
        var height = Math.Max(1, UsagePlot.ActualHeight - 16);
        // Start and end are taken from the first and last points as listed, so the order of
        // dailyUsage sets the x range.
        var start = points[0].day!.Value;
        var end = points[^1].day!.Value;
        var span = Math.Max(1, end.DayNumber - start.DayNumber);
        // One third of the peak, in GB, is rounded up to a tenth with a floor of 0.1, and then to
        // a whole number once it reaches 1. A 2.5 GB peak gives steps 0.9/1.8/2.7 GB; a 4 GB peak
        // gives 1.4, rounded to 2, topping at 6 GB.
        var rawMaximum = Math.Max(0.1, Math.Ceiling(points.Max(item => item.value) / (3 * 100 * 1000 * 1000.0)) / 10.0);
        if (rawMaximum >= 1) rawMaximum = Math.Ceiling(rawMaximum);
        var maximum = rawMaximum * 3 * 1000 * 1000 * 1000;
        UsageAxisTop.Text = $"{rawMaximum * 3:0.#} GB";
        UsageAxisUpper.Text = $"{rawMaximum * 2:0.#} GB";
        UsageAxisLower.Text = $"{rawMaximum:0.#} GB";
        UsageAxisUpper.Margin = new Thickness(0, height / 3.0, 0, 0);
        UsageAxisLower.Margin = new Thickness(0, height * 2 / 3.0, 0, 0);
        var grid = new GeometryGroup();
        for (var lineIndex = 0; lineIndex < 4; lineIndex++)
        {
            // Four lines at 0, 1/3, 2/3 and the full plot height match the three axis labels and
            // the baseline.
            var y = 8 + height * lineIndex / 3.0;
            grid.Children.Add(new LineGeometry(new Point(0, y), new Point(UsagePlot.ActualWidth, y)));
        }
        // Frozen geometries cannot change, which lets WPF render them without tracking changes.
        grid.Freeze();
        UsageGridLines.Data = grid;
        var line = new StreamGeometry();
        var area = new StreamGeometry();
        var markers = new GeometryGroup();
        using (var lineContext = line.Open())
        using (var areaContext = area.Open())
        {
            for (var index = 0; index < points.Length; index++)
            {
                var dayNumber = points[index].day!.Value.DayNumber;
                // x is proportional to the day offset within the span; a single point is centred.
                var x = 16 + (points.Length == 1 ? width / 2 : width * (dayNumber - start.DayNumber) / span);
                // Zero bytes sits on the baseline at height + 8, and the scale maximum sits at the
                // top, at 8.
                var y = 8 + height * (1 - points[index].value / maximum);
                var point = new Point(x, y);
                markers.Children.Add(new EllipseGeometry(point, 3, 3));
                // A missing day starts a new figure, so gaps break both the line and the filled
                // area. Each area figure begins on the baseline below its first point.
                if (index == 0 || points[index - 1].day!.Value.DayNumber != dayNumber - 1)
                {
                    lineContext.BeginFigure(point, false, false);
                    areaContext.BeginFigure(new Point(x, height + 8), true, true);
                    areaContext.LineTo(point, false, false);
                }
                else
                {
                    lineContext.LineTo(point, true, false);
                    areaContext.LineTo(point, false, false);
                }
                // The last point of a run of consecutive days drops the area back to the baseline,
                // and the closed figure then fills down to the axis.
                if (index + 1 == points.Length || points[index + 1].day!.Value.DayNumber != dayNumber + 1)
                    areaContext.LineTo(new Point(x, height + 8), false, false);
            }
        }
        line.Freeze();
        area.Freeze();
        markers.Freeze();
        UsageLine.Data = line;
        UsageArea.Data = area;
        UsagePoints.Data = markers;
        // A single day shows only in the middle label. Otherwise the middle label shows start plus
        // half the span using integer division, and stays empty when the span is one day.
        UsageFirstDate.Text = end == start ? "" : start.ToString("MM/dd");
        UsageMiddleDate.Text = end == start ? start.ToString("MM/dd") : span > 1 ? start.AddDays(span / 2).ToString("MM/dd") : "";
        UsageLastDate.Text = end == start ? "" : end.ToString("MM/dd");
        // Screen readers get each point's date and size as one comma-separated name.
        AutomationProperties.SetName(UsagePlot, string.Join(", ", points.Select(item => $"{item.day:MM/dd} {FormatBytes((long)item.value)}")));
    }
}
