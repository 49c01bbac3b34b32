/*
 * Checks whether the signed-in account may connect, picks a node, fetches its bootstrap and turns
 * it into a stored tunnel profile; it also drives the node picker and the one-click and automatic
 * sign-in paths. RefreshConnectionAccessAsync runs usage, restriction and release queries
 * together. PrepareSubscriptionProfileAsync awaits the access task it is given alongside its own
 * heartbeat and bootstrap calls. After each await it compares the intent generation and the
 * session's user and device with values captured at the start, so a superseded attempt ends in
 * OperationCanceledException instead of writing a profile. Node clicks go through ChangeNodeAsync,
 * which either only saves the choice or disconnects and reconnects.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Updates subscription, restriction and availableRelease only after every check passes and
    /// requireCurrentIntent returns, so a failing query, a denial or an exception from
    /// requireCurrentIntent leaves the previous values in place.
    /// </summary>
    private async Task RefreshConnectionAccessAsync(Action requireCurrentIntent)
    {
        Task<(EntitlementView Usage, SubscriptionView Subscription, IReadOnlyList<DailyUsageView>, IReadOnlyList<DeviceUsageView>, string)> usageTask =
            WithAuthenticatedAsync(session => controlPlane.UsageAsync(session, !BuildConfiguration.Current.AnyTLSOnly));
        Task<RestrictionView> restrictionTask = WithAuthenticatedAsync(controlPlane.RestrictionsAsync);
        Task<ReleaseView> releaseTask = WithAuthenticatedAsync(controlPlane.ReleaseAsync);
        // WhenAll rethrows a query failure before any result is read; the awaits that follow only
        // collect results that are already complete.
        await Task.WhenAll(usageTask, restrictionTask, releaseTask);
        var usage = await usageTask;
        var currentRestriction = await restrictionTask;
        var currentRelease = await releaseTask;
        // The checks run in a fixed order, so an outdated client is reported before a traffic
        // restriction, and both before an entitlement denial.
        if (!MinimumVersionSupported(currentRelease))
        {
            throw new InvalidOperationException("ClientUpdateRequired");
        }

        // A null restriction result counts as unrestricted because the null-conditional comparison
        // is then false.
        if (currentRestriction?.TrafficState == "suspend_new_connections")
        {
            throw new InvalidOperationException("TrafficRestricted");
        }

        if (!usage.Usage.Allowed)
        {
            // Passes false as the second argument; the heartbeat denials in
            // PrepareSubscriptionProfileAsync pass true.
            throw new ConnectionEntitlementDeniedException(usage.Usage.Reason, false);
        }

        requireCurrentIntent();
        subscription = usage.Subscription;
        restriction = currentRestriction;
        availableRelease = currentRelease;
    }

    private async Task PrepareSubscriptionProfileAsync(
        Task access,
        bool manualFastPath,
        string? failedNodeId)
    {
        // owner, intent and attempt are captured before any await and compared after each one to
        // detect a newer connect request or an account or device change.
        var owner = authSession ?? throw new InvalidOperationException("AuthRequired");
        var intent = Volatile.Read(ref connectionIntentGeneration);
        // A failed node forces automatic selection even when the user chose a specific node.
        var nodeId = failedNodeId is null ? selectedNodeId : "auto";
        var attempt = reconnectAttempt;
        // The fast path skips reloading the catalog and the availability checks and works from the
        // nodes already loaded.
        if (!manualFastPath)
        {
            await LoadNodesAsync();
            if (intent != Volatile.Read(ref connectionIntentGeneration) ||
                authSession?.UserId != owner.UserId || authSession?.DeviceId != owner.DeviceId)
            {
                throw new OperationCanceledException();
            }

            if (nodeId != "auto" && !nodes.Any(item => item.Id == nodeId && item.Available))
            {
                throw new InvalidOperationException("SelectedNodeUnavailable");
            }

            if (!nodes.Any(item => item.Available))
            {
                throw new InvalidOperationException("NodeUnavailable");
            }
        }

        if (nodeId == "auto")
        {
            // Excludes ids containing '~' and nodes whose probe server name MihomoDelay treats as
            // a CA host, then ranks by latency plus three times the load percent. Example: 40 ms
            // at 20% scores 100 and 80 ms at 5% scores 95, so the second ranks first. Unknown
            // latency uses long.MaxValue / 4, which sorts such nodes last while leaving room to
            // add the load term.
            var availableNodes = nodes
                .Where(item => item.Available && !item.Id.Contains('~') && !MihomoDelay.IsNodeCAHost(item.Probe.ServerName))
                .OrderBy(item => (item.LatencyMs ?? long.MaxValue / 4) + item.LoadPercent * 3L)
                .Select(item => item.Id)
                .ToList();
            if (availableNodes.Count == 0)
            {
                throw new InvalidOperationException("NodeUnavailable");
            }
            nodeId = ConnectionStateMachine.SelectAutomaticNode(availableNodes, lastConnectedNodeId, attempt, failedNodeId);
        }
        // Bootstrap and heartbeat start now and run concurrently with the access task passed in.
        var bootstrapTask = WithAuthenticatedAsync(session => controlPlane.BootstrapAsync(session, nodeId));
        var authorizationTask = WithAuthenticatedAsync(controlPlane.HeartbeatAsync);
        try
        {
            await Task.WhenAll(access, authorizationTask, bootstrapTask);
        }
        catch
        {
            // On failure, errors are reported in precedence order: the access task's exception
            // first, then a heartbeat failure or denial, and only then the original exception,
            // such as a bootstrap error.
            await access;
            var authorization = await authorizationTask;
            if (!authorization.Allowed)
            {
                throw new ConnectionEntitlementDeniedException(authorization.Reason, true);
            }

            throw;
        }

        var authorized = await authorizationTask;
        if (!authorized.Allowed)
        {
            throw new ConnectionEntitlementDeniedException(authorized.Reason, true);
        }

        var bootstrap = await bootstrapTask;
        // The awaits above may have let a new connect intent or a different account take over, so
        // the result is abandoned as cancelled.
        if (intent != Volatile.Read(ref connectionIntentGeneration) ||
            authSession?.UserId != owner.UserId || authSession?.DeviceId != owner.DeviceId)
        {
            throw new OperationCanceledException();
        }
        // A token refresh during the concurrent calls makes the bootstrap obtained with the old
        // token stale, so it is fetched again with the current session before the identity is
        // rechecked.
        if (authSession.AccessToken != owner.AccessToken)
        {
            bootstrap = await WithAuthenticatedAsync(session => controlPlane.BootstrapAsync(session, nodeId));
        }
        if (intent != Volatile.Read(ref connectionIntentGeneration) ||
            authSession?.UserId != owner.UserId || authSession?.DeviceId != owner.DeviceId)
        {
            throw new OperationCanceledException();
        }
        entitlement = authorized;
        // The name comes from the node the bootstrap returned, then from the node that was
        // requested, and finally falls back to the raw bootstrap node id.
        var nodeDisplayName = nodes.FirstOrDefault(item => item.Id == bootstrap.NodeId)?.DisplayName
            ?? nodes.FirstOrDefault(item => item.Id == nodeId)?.DisplayName
            ?? bootstrap.NodeId;
        var routing = routingSettings.Read();
        // The control-plane pin falls back to the bootstrap certificate pin when the client has
        // none configured; the credential itself is not embedded, only a device-scoped reference
        // to it.
        var json = JsonSerializer.Serialize(new
        {
            schemaVersion = 4,
            transportProtocol = bootstrap.Protocol,
            id = bootstrap.NodeId,
            displayName = nodeDisplayName,
            server = new { address = bootstrap.Address, port = bootstrap.Port, serverName = bootstrap.ServerName },
            tls = new
            {
                pinnedPeerCertSha256 = bootstrap.CertificatePin,
                pins = bootstrap.TlsPins ?? [],
                trustCertificate = bootstrap.TrustCertificate
            },
            dns = new { resolvers = new[] { "223.5.5.5", "1.1.1.1" } },
            routing = new
            {
                mode = routing.Mode,
                allowLan = routing.AllowLan,
                excludedDomains = routing.ExcludedDomains,
                excludedCidrs = routing.ExcludedCidrs,
                windowsBlockedApps = routing.BlockedApplications
            },
            connection = new
            {
                autoConnectOnLaunch = routing.AutoConnectOnLaunch,
                autoConnectOnNetwork = routing.AutoConnectOnNetwork,
                skipTrustedNetworks = routing.SkipTrustedNetworks,
                trustedNetworkHashes = routing.TrustedNetworkHashes
            },
            tun = new { mtu = 1400, ipv6Enabled = true },
            controlPlane = new
            {
                baseUrl = controlPlane.BaseUri.ToString().TrimEnd('/'),
                pinnedPeerCertSha256 = string.IsNullOrWhiteSpace(controlPlane.CertificatePin) ? bootstrap.CertificatePin : controlPlane.CertificatePin
            },
            nodeId = bootstrap.NodeId,
            credentialRef = $"device:{owner.DeviceId}"
        });
        // The profile is parsed and validated before anything is stored, so a profile that fails
        // validation is never kept, never written and its credential is never saved.
        var prepared = TunnelProfile.Parse(json) with { ShadowTLS = bootstrap.ShadowTLS };
        prepared.Validate();
        profile = prepared;
        File.WriteAllText(AppPaths.ProfilePath, json);
        credentials.Save(bootstrap.Credential);
        RenderProfile();
    }

    /// <summary>
    /// Handles clicks on node buttons: the "auto" tag means automatic selection, otherwise the id
    /// comes from the bound NodeView. The click is ignored unless some node is available (for
    /// "auto", any available node); exceptions are shown rather than left to escape the async void
    /// handler.
    /// </summary>
    private async void NodeChoice_Click(object sender, RoutedEventArgs e)
    {
        if (!CanSelectNode || sender is not System.Windows.Controls.Button button)
        {
            return;
        }
        var nodeId = (button.Tag as string) == "auto" ? "auto" : (button.DataContext as NodeView)?.Id;
        if (nodeId is null || !nodes.Any(item => item.Available && (nodeId == "auto" || item.Id == nodeId)))
        {
            return;
        }
        if (NodePickerPopup.IsOpen)
        {
            CloseNodePicker();
        }
        try
        {
            await ChangeNodeAsync(nodeId);
        }
        catch (Exception ex)
        {
            ShowError(ex);
        }
    }

    /// <summary>
    /// The picker opens through NodePickerToggle (bound to IsOpen); closing it clears the search,
    /// so the next opening lists every node again, and gives focus back to the toggle.
    /// </summary>
    private void CloseNodePicker()
    {
        NodePickerPopup.IsOpen = false;
        viewModel.Nodes.SearchQuery = "";
        NodePickerToggle.Focus();
    }

    /// <summary>
    /// Without a running tunnel a choice is only saved and shown; the next connect uses it, e.g.
    /// "auto" lets automatic selection pick again.
    /// </summary>
    private void ChangeNodeWhileDisconnected(string nodeId)
    {
        // The choice is persisted in routing settings first, then mirrored in the field the
        // connect path reads.
        routingSettings.Save(routingSettings.Read() with { SelectedNodeId = nodeId });
        selectedNodeId = nodeId;
        RenderSelectedNode();
    }

    /// <summary>
    /// Selection is blocked until the first load finishes, while exiting, while a connection
    /// request or unexpected-exit handling runs, and during transitional connection states.
    /// </summary>
    private bool CanSelectNode => initialLoadComplete && !exitRequested &&
        !connectionRequestRunning && !handlingUnexpectedExit &&
        state.Current is not (ConnectionState.Connecting or ConnectionState.Reconnecting or ConnectionState.Stopping);

    private async Task ChangeNodeAsync(string nodeId)
    {
        var transportActive = state.Current is ConnectionState.Connected or ConnectionState.Blocked;
        // No-op cases: the same choice while disconnected, the node the connected profile already
        // uses, or "auto" again while connected. Example: selected "auto" and connected to node B,
        // clicking "auto" keeps B without re-picking.
        if (nodeId == selectedNodeId && (!transportActive || profile?.NodeId == nodeId || nodeId == "auto"))
        {
            return;
        }

        if (!transportActive)
        {
            ChangeNodeWhileDisconnected(nodeId);
            return;
        }

        // Captured so an account or device change during the disconnect can be detected.
        var owner = authSession;
        var nodeName = nodeId == "auto" ? L("Smart") : nodes.First(item => item.Id == nodeId).DisplayName;
        viewModel.Nodes.SwitchingMessage = L("SwitchingNode", nodeName);
        try
        {
            await RunConnectionUiOperationAsync(async () =>
            {
                viewModel.Home.CanConnect = false;
                // DisconnectAsync begins the new intent before its first await, so the generation
                // read right after the call is this switch's own.
                var stopping = DisconnectAsync();
                var generation = Volatile.Read(ref connectionIntentGeneration);
                await stopping;
                // Another intent started during the disconnect, so that newer request owns the
                // connection and this switch stops.
                if (generation != Volatile.Read(ref connectionIntentGeneration))
                {
                    return;
                }

                // The account changed while disconnecting, so stored sessions are cleared and the
                // account UI reset instead of reconnecting.
                if (authSession?.UserId != owner?.UserId || authSession?.DeviceId != owner?.DeviceId)
                {
                    sessions.Clear();
                    ResetAccountUI();
                    return;
                }

                ChangeNodeWhileDisconnected(nodeId);
                // Clearing the last node and the attempt counter makes the reconnect start a fresh
                // selection rather than continuing a retry sequence.
                lastConnectedNodeId = "";
                reconnectAttempt = 0;
                RenderSelectedNode();
                viewModel.Home.IsConnected = false;
                viewModel.Home.ConnectionHint = L("Ready");
                // Reconnects only while still disconnected, visible, not minimized and not
                // exiting; otherwise the new choice is just saved for the next connect.
                if (owner is not null && state.Current == ConnectionState.Disconnected && IsVisible &&
                    WindowState != WindowState.Minimized && !exitRequested)
                {
                    await ConnectAsync(generation);
                }
            });
        }
        finally
        {
            // Cleared even when the switch throws, so the switching banner never stays on screen.
            viewModel.Nodes.SwitchingMessage = "";
        }
    }

    private void RenderSelectedNode()
    {
        var transportActive = state.Current is ConnectionState.Connected or ConnectionState.Reconnecting or ConnectionState.Blocked;
        // While reconnecting, the highlight stays on the last connected node; otherwise it follows
        // the profile's node.
        var activeNodeId = state.Current == ConnectionState.Reconnecting && lastConnectedNodeId.Length > 0
            ? lastConnectedNodeId
            : profile?.NodeId;
        // With an active tunnel, the profile's node is shown; disconnected with "auto", the
        // lowest-latency available node is shown as a preview, with unknown latency sorted last
        // and the first available node as a fallback.
        var activeNode = transportActive && profile is not null
            ? nodes.FirstOrDefault(item => item.Id == profile.NodeId)
            : selectedNodeId == "auto"
                ? nodes.Where(item => item.Available).OrderBy(item => item.LatencyMs ?? long.MaxValue).FirstOrDefault()
                    ?? nodes.FirstOrDefault(item => item.Available)
                : nodes.FirstOrDefault(item => item.Id == selectedNodeId);
        viewModel.Nodes.Selected = selectedNodeId == "auto" ? null : nodes.FirstOrDefault(item => item.Id == selectedNodeId);
        foreach (var node in nodes)
        {
            // A node is highlighted only while the home view reports a connection.
            node.IsActiveConnection = viewModel.Home.IsConnected && node.Id == activeNodeId;
        }

        viewModel.Nodes.SmartSelected = selectedNodeId == "auto";
        viewModel.Home.NodeSelectionLabel = L(selectedNodeId == "auto" ? "Smart" : "ManualSelection");
        viewModel.NodeName = activeNode?.DisplayName ?? (transportActive ? profile?.DisplayName : null) ?? L("NoAvailableNodes");
        // A failed catalog with no nodes reads as failed, one with cached nodes as stale; a loaded
        // catalog reports no nodes, none available, or the normal subtitle.
        viewModel.Nodes.CatalogMessage = L(viewModel.Nodes.CatalogFailed
            ? nodes.Count == 0 ? "NodeCatalogFailed" : "NodeCatalogStale"
            : nodes.Count == 0
                ? "NoNodes"
                : nodes.Any(item => item.Available) ? "NodeSubtitle" : "NoAvailableNodes");
        viewModel.NodeSummary = activeNode is null
            ? L(transportActive ? "ActiveNodeNotListed" : "NoAvailableNodes")
            : L("NodeStatusFormat", activeNode.City, activeNode.LoadPercent, activeNode.AvailabilityLabel);
        viewModel.NodeLatency = activeNode?.LatencyMs is { } latency
            ? L("LastNodeLatency", latency)
            : L("NodeLatencyUnknown");
        // Maps a two-letter region code to the matching pair of Unicode regional indicator
        // symbols, e.g. "de" becomes "DE" and then U+1F1E9 U+1F1EA. Any other code yields an empty
        // string, which shows the globe icon instead.
        CurrentNodeFlag.Text = activeNode?.RegionCode.ToUpperInvariant() is { Length: 2 } code &&
            code.All(char.IsAsciiLetterUpper)
            ? string.Concat(code.Select(value => char.ConvertFromUtf32(0x1F1E6 + value - 'A')))
            : "";
        CurrentNodeFlag.Visibility = CurrentNodeFlag.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        CurrentNodeGlobe.Visibility = CurrentNodeFlag.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        viewModel.Home.HasNode = activeNode is not null;
        var availableNodeCount = nodes.Count(item => item.Available);
        viewModel.Nodes.AvailableCount = L("AvailableNodesCount", availableNodeCount, nodes.Count);
        viewModel.Nodes.CanSelect = CanSelectNode && availableNodeCount > 0;
        // Load is clamped to 0–100 for the gauge; with no active node it shows 0 and a dash.
        viewModel.Home.NodeLoadPercent = Math.Clamp(activeNode?.LoadPercent ?? 0, 0, 100);
        viewModel.Home.NodeLoad = activeNode is not null ? $"{viewModel.Home.NodeLoadPercent}%" : "—";
    }

    /// <summary>
    /// Fills the account labels as a side effect. The account number falls back to the user id when
    /// blank, and the avatar uses "K" when no email is bound. It returns the account-number label
    /// when an email is bound, otherwise the "EmailUnbound" text.
    /// </summary>
    private string AccountIdentity(AuthSession value)
    {
        var displayAccount = string.IsNullOrWhiteSpace(accountNumber) ? value.UserId : accountNumber;
        AccountDisplayName.Text = string.IsNullOrWhiteSpace(value.Email) ? L("AccountIdLabel", displayAccount) : value.Email;
        AccountAvatar.Text = string.IsNullOrWhiteSpace(value.Email) ? "K" : char.ToUpperInvariant(value.Email[0]).ToString();
        // Security presents the two current-account facts as separate rows; compact
        // Home/account summaries keep the single identity string above.
        SecurityAccountNumber.Text = L("AccountIdLabel", displayAccount);
        SecurityEmail.Text = $"{L("Email")}  {(string.IsNullOrWhiteSpace(value.Email) ? L("EmailUnbound") : value.Email)}";
        ChangeEmailButton.SetResourceReference(ContentProperty,
            string.IsNullOrWhiteSpace(value.Email) ? "BindEmail" : "ChangeEmail");
        return !string.IsNullOrWhiteSpace(value.Email)
            ? SecurityAccountNumber.Text
            : L("EmailUnbound");
    }

    /// <summary>
    /// Tries three paths in order: device login for an enrolled remembered device, password login
    /// for an automatic account, and finally opening the automatic-registration flow. Any other
    /// state ends in DeviceLoginUnavailable.
    /// </summary>
    private async void OneClickLogin_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning || authSession is not null)
        {
            return;
        }

        SetAuthenticationBusy(true);
        try
        {
            var remembered = sessions.RememberedDeviceLogin();
            if (remembered is not null && remembered.Enrolled)
            {
                AuthSession session;
                try
                {
                    // A rejected refresh proves this remembered device material
                    // is no longer usable; never replace it with a new account.
                    session = await controlPlane.DeviceLoginAsync(sessions, remembered.DeviceId);
                }
                catch (InvalidOperationException exception) when (exception.Message is
                    "AuthRequired" or "InvalidDevice" or "InvalidVerificationCode")
                {
                    throw new InvalidOperationException("DeviceLoginUnavailable");
                }

                // A session for a different user or device than the remembered one is refused
                // rather than accepted.
                if (session is null || session.UserId != remembered.UserId ||
                    session.DeviceId != remembered.DeviceId)
                {
                    throw new InvalidOperationException("DeviceLoginUnavailable");
                }
                await CompleteAuthenticationAsync(session);
                return;
            }

            var automaticAccount = sessions.AutomaticLoginAccount();
            // The automatic account is used only when no device is remembered or the remembered
            // device belongs to that same account; a missing generated password falls through to
            // the later checks.
            if (automaticAccount is not null && (remembered is null || remembered.UserId == automaticAccount))
            {
                var password = sessions.GeneratedPassword(automaticAccount);
                if (password is not null)
                {
                    var publicKey = sessions.DevicePublicKey(automaticAccount);
                    var session = await controlPlane.PasswordLoginAsync(automaticAccount, password, publicKey);
                    // A password login that returns another user is rejected before the device key
                    // is remembered against it.
                    if (session.UserId != automaticAccount)
                    {
                        throw new InvalidOperationException("DeviceLoginUnavailable");
                    }

                    sessions.RememberDeviceKey(session, publicKey);
                    await CompleteAuthenticationAsync(session, password);
                    return;
                }
            }

            // Only opens the automatic flow here; the account itself is created later by
            // CreateDeviceAccountAsync.
            if (remembered is null && sessions.AutomaticRegistrationAllowed)
            {
                SetAuthFlow(AuthFlow.Automatic, true);
                return;
            }

            throw new InvalidOperationException("DeviceLoginUnavailable");
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            SetAuthenticationBusy(false);
        }
    }

    private async void AutomaticAccount_Click(object sender, RoutedEventArgs e)
    {
        // CreateDeviceAccountAsync reports its own exceptions, so none escape this async void
        // handler.
        await CreateDeviceAccountAsync();
    }

    private async void WelcomeRegistration_Click(object sender, RoutedEventArgs e)
    {
        if (WelcomeRegistrationPanel.Visibility != Visibility.Visible || authenticationRunning)
        {
            return;
        }

        // Clears any queued login action before registering from the welcome panel.
        pendingLoginAction = PendingLoginAction.None;
        await CreateDeviceAccountAsync();
    }

    private async Task CreateDeviceAccountAsync()
    {
        if (authenticationRunning || authSession is not null)
        {
            return;
        }

        // The welcome panel has mutually exclusive registration controls, so it
        // is the only visible explicit-code field that survives into this call.
        var welcomeRegistration = WelcomeRegistrationPanel.Visibility == Visibility.Visible;
        if (welcomeRegistration)
        {
            WelcomeRegistrationError.Visibility = Visibility.Collapsed;
        }
        SetAuthenticationBusy(true);
        try
        {
            if (!sessions.AutomaticRegistrationAllowed)
            {
                throw new InvalidOperationException("DeviceLoginUnavailable");
            }

            // A pending referral code wins; otherwise the welcome panel sends an empty code and
            // the automatic panel sends its text box, trimmed.
            var suppliedCode = (pendingReferralCode ??
                (welcomeRegistration ? "" : AutomaticReferralBox.Text)).Trim();
            // A direct code and a referral are mutually exclusive: " ch-abc " in a qualifying
            // build gives code "CH-abc" and no referral, while "friend1" gives referral "FRIEND1".
            var (code, promotion) = RegistrationPromotion(suppliedCode);
            var referral = string.IsNullOrEmpty(code)
                ? suppliedCode.ToUpperInvariant()
                : "";
            var session = await controlPlane.DeviceAccountAsync(
                sessions, referral, code, promotion);
            // The account is remembered before authentication completes, and its generated
            // password is read back for the completion step.
            sessions.RememberAutomaticAccount(session);
            await CompleteAuthenticationAsync(
                session, sessions.GeneratedPassword(session.UserId), null, true, referral);
        }
        catch (Exception exception)
        {
            ShowError(exception);
        }
        finally
        {
            SetAuthenticationBusy(false);
        }
    }

    private (string Code, JsonElement? Promotion) RegistrationPromotion(string input)
    {
        // Outside builds with both DevelopmentFeatures and AnyTLSOnly, nothing is sent and all
        // input is treated as a referral.
        if (!BuildConfiguration.Current.DevelopmentFeatures ||
            !BuildConfiguration.Current.AnyTLSOnly)
        {
            return ("", null);
        }

        // Accept only the strict CH direct-code format; any other text
        // remains a referral request.
        if (Regex.IsMatch(input, @"\A(?i:CH-)[A-Za-z0-9_-]{1,64}\z"))
        {
            // The prefix matches case-insensitively and is normalized to "CH-", keeping the rest
            // as typed: "ch-Ab_1" becomes "CH-Ab_1".
            return ("CH-" + input[3..], null);
        }

        // Other text, or any pending referral code, suppresses the screen metrics; only an empty
        // entry with nothing pending sends them.
        if (input.Length != 0 || pendingReferralCode is not null)
        {
            return ("", null);
        }

        try
        {
            // Sends the current screen size in device-independent pixels plus the scale in
            // percent: 2560×1440 at 150% gives width 1707, height 960 and scale 150.
            var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            var bounds = System.Windows.Forms.Screen.FromHandle(
                new System.Windows.Interop.WindowInteropHelper(this).Handle).Bounds;
            return ("", JsonSerializer.SerializeToElement(new
            {
                width = (int)Math.Round(bounds.Width / dpiScale),
                height = (int)Math.Round(bounds.Height / dpiScale),
                scale = (int)Math.Round(dpiScale * 100)
            }));
        }
        catch (InvalidOperationException)
        {
            // No usable desktop: send an explicit null promotion.
            return ("", JsonSerializer.SerializeToElement<object?>(null));
        }
    }

    /// <summary>
    /// Switches the sign-in view to the QR flow.
    /// </summary>
    private void QrLogin_Click(object sender, RoutedEventArgs e)
    {
        SetAuthFlow(AuthFlow.Qr, true);
    }
}
