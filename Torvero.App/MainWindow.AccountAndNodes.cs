/*
 * Loads account data, the plan list and the node catalog from the control plane into the main
 * window, and keeps per-node latency probes in step with catalog changes. LoadAccountAsync has
 * three routes: a signed-out route that fetches only plans and nodes, a quick route that also
 * fetches a small usage summary, and a details route that fetches about a dozen account feeds in
 * parallel and applies whichever ones succeeded. Results are dropped when IsCurrentAccountRequest
 * rejects the session and intent generation captured before the awaits. Latency work is keyed by a
 * JSON snapshot of each node's probe-relevant fields, which lets cached latencies, running probes
 * and prepared bootstraps carry across catalog refreshes only while that key stays the same.
 */
using System.Text.Json;
using System.Windows;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private async Task LoadAccountAsync(bool includeDetails)
    {
        // Details requested in an AnyTLSOnly build skip plans, nodes and the summary, and leave
        // remoteDataState alone. Everywhere else the data is marked Loading until one of the
        // routes below finishes.
        bool detailsOnly = includeDetails && BuildConfiguration.Current.AnyTLSOnly;
        if (!detailsOnly) remoteDataState = RemoteDataState.Loading;
        authSession ??= sessions.Read();
        AccountLoadingPanel.Visibility = authSession is null ? Visibility.Collapsed : Visibility.Visible;
        if (authSession is { } refreshingSession)
        {
            RenderSignedInAccount(refreshingSession);
            // Authentication is refreshed first when a retry key is pending or the access token
            // expires within 30 seconds, so the requests below use a current token.
            if (refreshingSession.RefreshRetryKey is not null || refreshingSession.AccessExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30)) await RefreshAuthenticationAsync(refreshingSession);
        }
        // The owner and the intent generation are captured before any fetch, so later checks can
        // compare them with the window's state after the awaits.
        var accountOwner = authSession;
        long accountIntent = Volatile.Read(ref connectionIntentGeneration);
        if (!detailsOnly)
        {
            if (BuildConfiguration.Current.AnyTLSOnly) nextActivationRefreshAt = DateTimeOffset.UtcNow.AddSeconds(30);
            // The summary is fetched only when details were not requested and a session exists;
            // otherwise the array passed to WhenAll holds just plans and nodes.
            var summaryTask = !includeDetails && accountOwner is not null
                ? WithAuthenticatedAsync(session => controlPlane.UsageAsync(session, false))
                : null;
            var plansTask = controlPlane.PlansAsync();
            var nodesTask = controlPlane.NodesAsync(accountOwner);
            // Nothing here catches errors, so a failure in any of these fetches leaves the method
            // before anything is applied.
            await Task.WhenAll(summaryTask is null ? new Task[] { plansTask, nodesTask } : new Task[] { plansTask, nodesTask, summaryTask });
            if (!IsCurrentAccountRequest(accountOwner, accountIntent)) return;
            viewModel.Plans.Replace(await plansTask);
            ApplyPlanPeriod(selectedPeriod);
            ApplyNodeCatalog(await nodesTask);
            // The latency refresh is not awaited, so the account load goes on while the probes
            // run.
            RefreshNodeLatenciesAsync();
            // Signed out, the route ends once the plans and the catalog have been applied.
            if (authSession is null)
            {
                remoteDataState = RemoteDataState.Fresh;
                // Only the refresh-unavailable notice is cleared here, so any other message on
                // screen stays.
                if (accountRefreshMessageKey == "AccountRefreshUnavailable") ShowMessage("");
                RenderEntitlement();
                return;
            }
            if (summaryTask is not null)
            {
                var summary = await summaryTask;
                // An account number from the summary is remembered for the session and shown in
                // the subtitle. A summary without one leaves the cached number as it is.
                if (accountOwner is not null && summary.AccountNumber is { } accountNumber)
                {
                    // The summary is intentionally tiny so menu reentry does not wait on
                    // restrictions, devices, invoices, and every account history feed.
                    sessions.RememberAccountNumber(accountOwner, accountNumber);
                    this.accountNumber = accountNumber;
                    viewModel.Account.Subtitle = AccountIdentity(accountOwner);
                }
                entitlement = summary.Entitlement;
                subscription = summary.Subscription;
                // The plan period is applied a second time because the summary's subscription may
                // change what it shows.
                ApplyPlanPeriod(selectedPeriod);
                // A connected tunnel is blocked when the entitlement is refused, using the
                // server's reason or "SubscriptionRequired" when that reason is blank.
                if (BuildConfiguration.Current.AnyTLSOnly && !entitlement.Allowed && ConnectionStateMachine.RequiresDisconnect(state.Current)) await BlockConnectedTunnelAsync(string.IsNullOrWhiteSpace(entitlement.Reason) ? "SubscriptionRequired" : entitlement.Reason);
                if (!BuildConfiguration.Current.AnyTLSOnly) RenderUsageDetails(summary.Days, summary.Devices);
                remoteDataState = RemoteDataState.Fresh;
                if (accountRefreshMessageKey == "AccountRefreshUnavailable") ShowMessage("");
                AccountLoadingPanel.Visibility = Visibility.Collapsed;
                RenderEntitlement();
                // The summary route returns here, so none of the detail feeds below are requested.
                return;
            }
        }

        // The detail feeds below all need a signed-in owner.
        if (accountOwner is null) return;
        var usageTask = detailsOnly ? null : controlPlane.UsageAsync(accountOwner, true);
        var restrictionTask = controlPlane.RestrictionsAsync(accountOwner);
        var devicesTask = controlPlane.DevicesAsync(accountOwner);
        var ordersTask = controlPlane.OrdersAsync(accountOwner);
        var sessionsTask = controlPlane.SessionsAsync(accountOwner);
        var notificationsTask = controlPlane.NotificationsAsync(accountOwner);
        var ticketsTask = controlPlane.TicketsAsync(accountOwner);
        var refundsTask = controlPlane.RefundsAsync(accountOwner);
        var releaseTask = controlPlane.ReleaseAsync(accountOwner);
        var clientStatusTask = controlPlane.ClientStatusAsync(accountOwner);
        var referralsTask = controlPlane.ReferralsAsync(accountOwner);
        // Each task is paired with a name so that a failure can be logged under its own diagnostic
        // key.
        var detailTasks = new List<(string Name, Task Task)>
        {
            ("restrictions", restrictionTask), ("devices", devicesTask), ("orders", ordersTask), ("sessions", sessionsTask),
            ("notifications", notificationsTask), ("tickets", ticketsTask), ("refunds", refundsTask), ("release", releaseTask),
            ("status", clientStatusTask), ("referrals", referralsTask),
        };
        if (usageTask is not null) detailTasks.Add(("usage", usageTask));
        try
        {
            // In an AnyTLSOnly build a failed feed is caught and logged, and the others are still
            // applied. In other builds the failure leaves the method.
            await Task.WhenAll(detailTasks.Select(item => item.Task));
        }
        catch when (BuildConfiguration.Current.AnyTLSOnly)
        {
            foreach (var (name, task) in detailTasks.Where(item => !item.Task.IsCompletedSuccessfully))
                DiagnosticLog.Write($"account.refresh.{name}", task.Exception?.GetBaseException() ?? new TaskCanceledException());
            // Among all failures, the first one whose message is "AuthRequired" is rethrown so the
            // caller sees the expired session. Other failures only mark the details as incomplete.
            var expiredSession = detailTasks.Where(item => item.Task.IsFaulted)
                .SelectMany(item => item.Task.Exception!.Flatten().InnerExceptions)
                .FirstOrDefault(error => error.Message == "AuthRequired");
            if (expiredSession is not null) throw expiredSession;
        }
        // This value is taken after the catch, so it is false whenever any feed failed or was
        // cancelled.
        bool detailsComplete = detailTasks.All(item => item.Task.IsCompletedSuccessfully);
        if (!IsCurrentAccountRequest(accountOwner, accountIntent)) return;
        // Each feed is applied only if its own task succeeded, so a failed feed keeps what the
        // window already shows.
        if (restrictionTask.IsCompletedSuccessfully) restriction = await restrictionTask;
        if (usageTask is not null)
        {
            var usage = await usageTask;
            if (accountOwner is not null && usage.AccountNumber is { } accountNumber)
            {
                // HTTP-only detail refreshes must not erase the cached account number.
                sessions.RememberAccountNumber(accountOwner, accountNumber);
                this.accountNumber = accountNumber;
                viewModel.Account.Subtitle = AccountIdentity(accountOwner);
            }
            entitlement = usage.Entitlement;
            subscription = usage.Subscription;
            ApplyPlanPeriod(selectedPeriod);
            RenderUsageDetails(usage.Days, usage.Devices);
        }
        if (devicesTask.IsCompletedSuccessfully) viewModel.Account.ReplaceDevices(await devicesTask);
        if (ordersTask.IsCompletedSuccessfully) viewModel.Account.ReplaceOrders(await ordersTask);
        // For the four lists that ReplaceFeatures replaces together, a failed feed falls back to a
        // copy of the current items, so its list is not emptied.
        var sessionItems = sessionsTask.IsCompletedSuccessfully ? await sessionsTask : viewModel.Account.Sessions.ToArray();
        var notificationItems = notificationsTask.IsCompletedSuccessfully ? await notificationsTask : viewModel.Account.Notifications.ToArray();
        var ticketItems = ticketsTask.IsCompletedSuccessfully ? await ticketsTask : viewModel.Account.Tickets.ToArray();
        var refundItems = refundsTask.IsCompletedSuccessfully ? await refundsTask : viewModel.Account.Refunds.ToArray();
        viewModel.Account.ReplaceFeatures(sessionItems, notificationItems, ticketItems, refundItems);
        UpdateAccountEmptyStates();
        // When nothing is selected, the first order, notification and ticket are selected once
        // their lists have items.
        if (OrderList.SelectedItem is null && viewModel.Account.Orders.Count > 0) OrderList.SelectedIndex = 0;
        if (NotificationList.SelectedItem is null && viewModel.Account.Notifications.Count > 0) NotificationList.SelectedIndex = 0;
        if (TicketList.SelectedItem is null && viewModel.Account.Tickets.Count > 0) TicketList.SelectedIndex = 0;
        if (releaseTask.IsCompletedSuccessfully) availableRelease = await releaseTask;
        if (clientStatusTask.IsCompletedSuccessfully)
        {
            var remoteStatus = await clientStatusTask;
            // Status strings not in the table map to ServiceUnknown. For example, "degraded" plus
            // one announcement gives two lines: the localized degraded text, then "Title · Body".
            var status = remoteStatus.Status switch
            {
                "operational" => L("ServiceOperational"), "degraded" => L("ServiceDegraded"),
                "outage" => L("ServiceOutage"), _ => L("ServiceUnknown")
            };
            ServiceStatusText.Text = string.Join(Environment.NewLine, new[] { status }.Concat(remoteStatus.Announcements.Select(item => $"{item.Title} · {item.Body}")));
        }
        // The update panel is left alone while a download is running. Otherwise it is hidden when
        // no release is known, or when the release is that one version in a build that is not
        // AnyTLSOnly.
        if (!updateDownloading)
        {
            UpdatePanel.Visibility = availableRelease is null || (!BuildConfiguration.Current.AnyTLSOnly && availableRelease.Version == "0.2.0-beta.4") ? Visibility.Collapsed : Visibility.Visible;
            UpdateText.Text = availableRelease is null ? "" : L("UpdateAvailableFormat", availableRelease.Version, availableRelease.Notes);
        }
        DevicePanel.Visibility = Visibility.Visible;
        if (referralsTask.IsCompletedSuccessfully) RenderReferral(await referralsTask, accountOwner);
        AccountLoadingPanel.Visibility = Visibility.Collapsed;
        if (!detailsOnly) remoteDataState = RemoteDataState.Fresh;
        // Details count as loaded only if every feed succeeded. In an AnyTLSOnly build the refresh
        // panel stays visible otherwise.
        accountDetailsLoaded = detailsComplete;
        if (BuildConfiguration.Current.AnyTLSOnly) AccountRefreshPanel.Visibility = detailsComplete ? Visibility.Collapsed : Visibility.Visible;
        // A full load clears a pending refresh message. A partial load outside AnyTLSOnly shows
        // the partial notice only when no unrelated error is on screen and the connection is not
        // connecting, reconnecting, blocked or in error.
        if (!detailsOnly && detailsComplete && accountRefreshMessageKey is not null) ShowMessage("");
        else if (!detailsComplete && !BuildConfiguration.Current.AnyTLSOnly
                 && (!viewModel.MessageIsError || accountRefreshMessageKey is not null)
                 && state.Current is not (ConnectionState.Connecting or ConnectionState.Reconnecting or ConnectionState.Blocked or ConnectionState.Error))
            ShowMessage(L("AccountRefreshPartial"), false, "AccountRefreshPartial");
        RenderEntitlement();
    }

    /// <summary>
    /// Stores the referral answer and builds the referral text: a summary line followed by up to
    /// five reward lines.
    /// </summary>
    private void RenderReferral(ReferralView details, AuthSession? owner)
    {
        referral = details;
        // A blank code from the server falls back to the session's referral code, then to an empty
        // string.
        referralCode = string.IsNullOrWhiteSpace(details.Code) ? owner?.ReferralCode ?? "" : details.Code;
        referralShareUrl = details.ShareUrl;
        CopyReferralLinkButton.Visibility = string.IsNullOrWhiteSpace(referralShareUrl) ? Visibility.Collapsed : Visibility.Visible;
        // Remaining quota is clamped at zero; for example, a quota of 10 with 12 used shows 0
        // bytes. An active reward with no expiry shows the current time.
        var activeRewards = details.Rewards.Take(5).Select(reward => reward.Active
            ? L("RewardDetail", FormatBytes(Math.Max(0, reward.QuotaBytes - reward.UsedBytes)), reward.ExpiresAt ?? DateTimeOffset.UtcNow)
            : L("RewardExpired"));
        viewModel.Account.Referral = string.Join(Environment.NewLine, new[] { L("ReferralFormat", referralCode, details.InvitedCount, details.ActiveRewards) }.Concat(activeRewards));
        viewModel.Account.SignedIn = true;
        ReferralPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Takes pendingReferralCode (an invite link). Signed in, it is bound to the account with
    /// BindReferralAsync and the answer rendered; a refused code shows ErrorInvalidReferral. Signed
    /// out, it stays pending for registration: the sign-in panel opens on the automatic form, where
    /// SetAuthFlow prefills AutomaticReferralBox with it and CreateDeviceAccountAsync sends it.
    /// </summary>
    private async Task ProcessPendingReferralAsync()
    {
        // Nothing is done without a pending code, or while the window is exiting.
        if (pendingReferralCode is not { } code || exitRequested) return;
        if (authSession is not { } owner)
        {
            // The welcome registration, and a registration already running, send the pending code
            // themselves.
            if (authenticationRunning || WelcomeRegistrationPanel.Visibility == Visibility.Visible) return;
            if (LoginPanel.Visibility != Visibility.Visible) RequireLogin();
            SetAuthFlow(AuthFlow.Automatic);
            return;
        }
        // Cleared before the request, so a second activation cannot bind the same code twice.
        pendingReferralCode = null;
        try
        {
            var details = await WithAuthenticatedAsync(session => controlPlane.BindReferralAsync(session, code));
            // The answer is dropped if the account changed during the request. Errors are likewise
            // shown only to the same owner.
            if (!OwnsAccount(owner)) return;
            RenderReferral(details, owner);
            ShowMessage(L("OperationCompleted"), false);
        }
        catch (Exception ex) { if (OwnsAccount(owner)) ShowError(ex); }
    }

    /// <summary>
    /// Reloads only the node catalog, as the signed-out client or with authentication. A failure is
    /// logged, flagged on the view model and rethrown. The loading flags are reset in every case.
    /// </summary>
    private async Task LoadNodesAsync(bool scheduleLatencies = true)
    {
        loadingNodes = true;
        viewModel.Nodes.IsLoading = true;
        try
        {
            var refreshed = authSession is null ? await controlPlane.NodesAsync(null) : await WithAuthenticatedAsync(session => controlPlane.NodesAsync(session));
            ApplyNodeCatalog(refreshed);
            if (scheduleLatencies) RefreshNodeLatenciesAsync();
            // Entitlement is not re-rendered while the connection state requires a disconnect.
            if (!ConnectionStateMachine.RequiresDisconnect(state.Current)) RenderEntitlement();
        }
        catch (Exception error)
        {
            DiagnosticLog.Write("nodes.refresh", error);
            viewModel.Nodes.CatalogFailed = true;
            RenderSelectedNode();
            throw;
        }
        finally
        {
            loadingNodes = false;
            viewModel.Nodes.IsLoading = false;
        }
    }

    /// <summary>
    /// Carries latency state from the old catalog into the new one before it replaces the node
    /// list.
    /// </summary>
    private void ApplyNodeCatalog(IReadOnlyList<NodeView> refreshed)
    {
        foreach (var node in refreshed)
        {
            var previous = nodes.FirstOrDefault(item => item.Id == node.Id);
            // An old latency is kept only when both versions are available and their latency keys
            // match. An existing value on the new node wins.
            if (node.Available && previous is { Available: true }
                && LatencyKey(node) == LatencyKey(previous))
                node.LatencyMs ??= previous.LatencyMs;
            node.IsProbing = node.Available && latencyProbeTasks.ContainsKey(LatencyKey(node));
            // A prepared bootstrap is dropped when its node became unavailable or its key no
            // longer matches the key it was prepared for.
            if (preparedLatencyBootstraps.TryGetValue(node.Id, out var preparation)
                && (!node.Available || LatencyKey(node) != preparation.Key))
                preparedLatencyBootstraps.Remove(node.Id);
        }

        nodes = refreshed;
        viewModel.Nodes.CatalogFailed = false;
        viewModel.Nodes.Replace(nodes);
        RenderSelectedNode();
    }

    /// <summary>
    /// Runs at most one latency batch at a time, no more than once every 30 seconds unless forced.
    /// It runs only in AnyTLSOnly builds, when signed in with the tunnel service available and the
    /// connection idle or connected.
    /// </summary>
    private async Task RefreshNodeLatenciesAsync(bool force = false)
    {
        if (!BuildConfiguration.Current.AnyTLSOnly || authSession is null || !tunnelServiceAvailable
            || exitRequested || connectionRequestRunning
            || state.Current is not (ConnectionState.Idle or ConnectionState.Connected)) return;
        var active = nodeLatencyRefresh;
        if (active is { IsCompleted: false })
        {
            // A forced call bumps the batch generation and waits for the running batch, then
            // checks the conditions again, since they may have changed during the wait.
            if (!force) return;
            latencyBatchGeneration++;
            await active;
            if (authSession is null || !tunnelServiceAvailable || exitRequested || connectionRequestRunning
                || state.Current is not (ConnectionState.Idle or ConnectionState.Connected)) return;
        }
        // The next allowed refresh is set 30 seconds ahead before the batch starts, so calls made
        // during the batch are throttled as well.
        if (!force && DateTimeOffset.UtcNow < nextLatencyRefreshAt) return;
        nextLatencyRefreshAt = DateTimeOffset.UtcNow.AddSeconds(30);
        latencyBatchGeneration++;
        nodeLatencyRefresh = RefreshLatestNodeLatenciesAsync();
        await nodeLatencyRefresh;
    }

    /// <summary>
    /// Any change to the id, catalog revision, recommended protocol, probe or endpoints produces a
    /// different key, which throws away cached latencies and probe state.
    /// </summary>
    private static string LatencyKey(NodeView node)
        => JsonSerializer.Serialize(new { node.Id, node.CatalogRevision, node.RecommendedProtocol, node.Probe, node.Endpoints });

    /// <summary>
    /// Returns the catalog's current entry for this node only while it is available and is either
    /// the same object or has the same latency key; otherwise null.
    /// </summary>
    private NodeView? CurrentLatencyNode(NodeView node)
    {
        var current = nodes.FirstOrDefault(item => item.Id == node.Id);
        return current is { Available: true } && (ReferenceEquals(current, node) || LatencyKey(current) == LatencyKey(node))
            ? current
            : null;
    }

    /// <summary>
    /// The certificate pin is compared without regard to case, and missing probe TLS pins count as
    /// an empty list.
    /// </summary>
    private static bool MatchesLatencyEndpoint(NodeView node, ServerProfile server, TlsProfile tls)
        => server.Address == node.Probe.Address
           && server.Port == node.Probe.Port
           && server.ServerName == node.Probe.ServerName
           && tls.PinnedPeerCertSha256.Equals(node.Probe.CertificatePin, StringComparison.OrdinalIgnoreCase)
           && tls.Pins.SequenceEqual(node.Probe.TlsPins ?? []);

    private async Task<long?> MeasureNodeLatencyAsync(NodeView node)
    {
        // Builds that are not AnyTLSOnly measure through the control-plane client and skip every
        // check below.
        if (!BuildConfiguration.Current.AnyTLSOnly) return await ControlPlaneClient.MeasureLatencyAsync(node);
        if (authSession is null || !node.Available || !tunnelServiceAvailable
            || connectionRequestRunning || exitRequested
            || state.Current is not (ConnectionState.Idle or ConnectionState.Connected)) return null;
        var key = LatencyKey(node);
        // Callers probing the same key share the running task instead of starting a second probe.
        if (latencyProbeTasks.TryGetValue(key, out var existing)) return await existing;

        var session = authSession;
        long intent = Volatile.Read(ref connectionIntentGeneration);
        var token = latencyProbeCancellation.Token;
        node.IsProbing = true;
        // The session, intent generation and cancellation token are captured when the probe starts
        // and passed in together.
        var operation = MeasureRuntimeNodeLatencyAsync(node, key, session, intent, token);
        latencyProbeTasks[key] = operation;
        try { return await operation; }
        finally
        {
            // The entry is removed only if it still holds this operation, so a newer probe stored
            // under the same key is kept. The flag is cleared on the current catalog entry too,
            // because the catalog may have been replaced during the probe.
            if (latencyProbeTasks.GetValueOrDefault(key) == operation) latencyProbeTasks.Remove(key);
            node.IsProbing = false;
            if (CurrentLatencyNode(node) is { } current) current.IsProbing = false;
        }
    }
}
