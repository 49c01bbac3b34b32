/*
 * Handles the checkout promotion choices, meaning an automatic coupon, a wallet coupon, no coupon
 * or a typed code, and draws the checkout panel from shared fields. It also covers account
 * actions: devices, referral sharing, diagnostics, legal links, first-use replay, logout and the
 * login panel. The wallet and remove-code handlers store the choice in checkoutPromotion and
 * checkoutCouponCode before calling LoadCheckoutOptionsAsync, so that reload sees it. A typed code
 * is checked in two clicks: the first fetches a draft quote, and the second commits it.
 * checkoutDraftRevision lets edits, popup closing and newer requests discard older results.
 * ResetAccountUI returns every account-bound field and control to the signed-out state, and logout
 * ends with it.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.App.Views;
using WindowsClipboard = System.Windows.Clipboard;

namespace Torvero.App;

public partial class MainWindow
{
    /// <summary>
    /// Handles a pick in the wallet popup. The automatic and no-coupon buttons map to those
    /// promotions. Any other sender must carry a code in its Tag that matches a coupon in
    /// checkoutCoupons whose ExpiresAt is still in the future. Otherwise the handler returns and
    /// the popup stays open.
    /// </summary>
    async void CheckoutWalletChoice_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while signed out or while a purchase, payment check or options load runs, so the
        // choice cannot change under a running request.
        if (authSession is null || purchaseRunning || checkingPayment || loadingCheckoutOptions) return;
        // Automatic and None both clear checkoutCouponCode, so no stale wallet code rides along
        // with them.
        if (sender == WalletAutomaticButton)
        { checkoutPromotion = CheckoutPromotion.Automatic; checkoutCouponCode = ""; }
        else if (sender == WalletNoCouponButton)
        { checkoutPromotion = CheckoutPromotion.None; checkoutCouponCode = ""; }
        else if (sender is FrameworkElement { Tag: string code }
                 && checkoutCoupons.Any(coupon => coupon.Code == code && coupon.ExpiresAt > DateTimeOffset.UtcNow))
        { checkoutPromotion = CheckoutPromotion.Wallet; checkoutCouponCode = code; }
        else return;
        CheckoutWalletPopup.IsOpen = false;
        // The promotion fields are already set here, so the reload works with the new choice.
        await LoadCheckoutOptionsAsync();
    }

    /// <summary>
    /// Toggles the code popup and always closes the wallet popup first. A click while the code
    /// popup is open only closes it.
    /// </summary>
    void CheckoutCodeOpen_Click(object sender, RoutedEventArgs e)
    {
        CheckoutWalletPopup.IsOpen = false;
        if (CheckoutCodePopup.IsOpen) { CheckoutCodePopup.IsOpen = false; return; }
        // The box is prefilled only when a typed code is the active promotion; otherwise it starts
        // empty.
        CheckoutCodeText.Text = checkoutPromotion == CheckoutPromotion.Code ? checkoutCouponCode : "";
        // Redraws before opening so the apply button state matches the prefilled text.
        RenderCheckoutDraft();
        CheckoutCodePopup.IsOpen = true;
        CheckoutCodeText.Focus();
    }

    /// <summary>
    /// Any edit drops the verified draft. Raising checkoutDraftRevision makes a running
    /// CheckoutCode_Click treat its result as stale, and clearing checkoutDraft turns the button
    /// back to its verify label.
    /// </summary>
    void CheckoutCode_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        checkoutDraftRevision++;
        checkoutDraft = null;
        loadingCheckoutDraft = false;
        // The null check lets this run while CheckoutDraftStatus is still unset.
        if (CheckoutDraftStatus is not null) CheckoutDraftStatus.Text = "";
        RenderCheckoutDraft();
    }

    /// <summary>
    /// Closing the popup discards the draft the same way. Clearing a box that holds text also
    /// raises TextChanged, which repeats the reset.
    /// </summary>
    void CheckoutCodePopup_Closed(object sender, EventArgs e)
    {
        checkoutDraftRevision++;
        checkoutDraft = null;
        loadingCheckoutDraft = false;
        CheckoutDraftStatus.Text = "";
        CheckoutCodeText.Clear();
    }

    /// <summary>
    /// Applies a code in two steps. The first click sends a quote request and keeps the result as
    /// checkoutDraft. A second click with the same code, compared case-insensitively, commits that
    /// draft without another request. Needs sign-in, a selected plan, no other checkout work and
    /// Fresh remote data.
    /// </summary>
    async void CheckoutCode_Click(object sender, RoutedEventArgs e)
    {
        if (authSession is not { } owner || viewModel.Plans.Selected is not { } plan || purchaseRunning || checkingPayment
            || loadingCheckoutDraft || loadingCheckoutOptions || remoteDataState != RemoteDataState.Fresh) return;
        // Normalizes the input, so " ab12 " becomes "AB12"; blank input stops here.
        var code = CheckoutCodeText.Text.Trim().ToUpperInvariant();
        if (code.Length == 0) return;
        if (checkoutDraft is { } draftQuote && draftQuote.Code.Equals(code, StringComparison.OrdinalIgnoreCase))
        {
            checkoutPromotion = CheckoutPromotion.Code;
            checkoutCouponCode = draftQuote.Code;
            CheckoutCodePopup.IsOpen = false;
            // Committing raises checkoutRevision, stops the expiry timer and clears
            // checkoutWalletExpiry. Setting quotedPlanId ties the quote to this plan, so
            // RenderCheckout shows it only while this plan stays selected.
            checkoutRevision++; checkoutExpiryTimer.Stop(); checkoutWalletExpiry = null;
            checkoutQuote = draftQuote; quotedPlanId = plan.Id;
            loadingCheckoutOptions = false; CheckoutStatusText.Text = ""; RenderCheckout(); return;
        }
        // Only the latest request may write the result or clear the loading flag. Older ones check
        // this revision and return quietly. A result is written only while the same account, the
        // same plan and the open code popup are still there.
        var revision = ++checkoutDraftRevision; loadingCheckoutDraft = true;
        bool IsCurrent() => revision == checkoutDraftRevision && OwnsAccount(owner)
            && viewModel.Plans.Selected?.Id == plan.Id && CheckoutCodePopup.IsOpen;
        CheckoutDraftStatus.Text = L("CheckoutValidating"); RenderCheckoutDraft();
        try
        {
            // The ownership check runs when WithAuthenticatedAsync invokes the callback. If the
            // account changed by then, the OperationCanceledException goes to the catch, where
            // IsCurrent keeps it off screen.
            var draft = await WithAuthenticatedAsync(session =>
            {
                if (!OwnsAccount(owner)) throw new OperationCanceledException();
                return controlPlane.CheckoutQuoteAsync(session, plan.Id, code);
            });
            if (!IsCurrent()) return;
            // DiscountFen is in fen, so 1500 shows as 15.00 savings.
            checkoutDraft = draft; CheckoutDraftStatus.Text = L("CheckoutDraftSavings", draft.DiscountFen / 100m);
        }
        catch (Exception ex) { if (IsCurrent()) CheckoutDraftStatus.Text = FriendlyError(ex); }
        finally { if (revision == checkoutDraftRevision) { loadingCheckoutDraft = false; RenderCheckoutDraft(); } }
    }

    /// <summary>
    /// Removing a code falls back to no coupon rather than automatic, then reloads the options.
    /// </summary>
    async void CheckoutRemoveCode_Click(object sender, RoutedEventArgs e)
    {
        CheckoutCodePopup.IsOpen = false;
        checkoutPromotion = CheckoutPromotion.None; checkoutCouponCode = "";
        await LoadCheckoutOptionsAsync();
    }

    /// <summary>
    /// Returns early while any of the three controls is unset. The button reads as verify until a
    /// draft exists and as apply after that. It is enabled only with non-blank text, no load
    /// running and Fresh data.
    /// </summary>
    void RenderCheckoutDraft()
    {
        if (CheckoutCodeApplyButton is null || CheckoutCodeText is null || CheckoutRemoveCode is null) return;
        CheckoutCodeApplyButton.Content = L(checkoutDraft is null ? "CheckoutVerifyCode" : "ApplyCoupon");
        CheckoutCodeApplyButton.IsEnabled = !loadingCheckoutDraft && !loadingCheckoutOptions
            && !string.IsNullOrWhiteSpace(CheckoutCodeText.Text) && remoteDataState == RemoteDataState.Fresh;
        CheckoutRemoveCode.Visibility = checkoutPromotion == CheckoutPromotion.Code ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only the tags "alipay" and "wxpay" are accepted; any other sender leaves checkoutMethod
    /// unchanged.
    /// </summary>
    void CheckoutMethod_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: "alipay" or "wxpay" } element)
        { checkoutMethod = (string)element.Tag; RenderCheckout(); }
    }

    /// <summary>
    /// Retry reloads with refreshWallet set, unlike the promotion handlers.
    /// </summary>
    async void CheckoutRetry_Click(object sender, RoutedEventArgs e) => await LoadCheckoutOptionsAsync(refreshWallet: true);


    /// <summary>
    /// Redraws the checkout panel from fields and sends no requests. A quote counts only when
    /// quotedPlanId equals the selected plan's Id, so a quote made for an earlier plan shows
    /// dashes.
    /// </summary>
    void RenderCheckout()
    {
        var plan = viewModel.Plans.Selected;
        var quote = quotedPlanId == plan?.Id ? checkoutQuote : null;
        var signedIn = authSession is not null;
        CheckoutWalletButton.IsEnabled = CheckoutCodeButton.IsEnabled = signedIn;
        // The label checks conditions in order: signed out, loading, wallet failure, then the
        // promotion. Automatic and Wallet count as applied only when the quote has a non-empty
        // Code.
        CheckoutWalletLabel.Text = L(!signedIn ? "Login"
            : loadingCheckoutOptions ? "CheckoutValidating"
            : checkoutWalletFailed ? "CheckoutWalletUnavailable"
            : checkoutPromotion == CheckoutPromotion.Automatic ? (quote is { Code.Length: > 0 } ? "CheckoutAutoApplied" : "CheckoutWalletEmpty")
            : checkoutPromotion == CheckoutPromotion.Wallet ? (quote is { Code.Length: > 0 } ? "CheckoutPromotionApplied" : "CheckoutCouponInapplicable")
            : "CheckoutNoCoupon");
        // The wallet label is highlighted only for an applied automatic or wallet coupon; a typed
        // code highlights the code label instead.
        CheckoutWalletLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            quote is { Code.Length: > 0 } && checkoutPromotion != CheckoutPromotion.Code ? "PrimaryBrush" : "MutedBrush");
        CheckoutCodeLabel.Text = L(checkoutPromotion == CheckoutPromotion.Code ? "CheckoutPromotionApplied" : "CheckoutCodeEnter");
        CheckoutCodeLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            checkoutPromotion == CheckoutPromotion.Code ? "PrimaryBrush" : "MutedBrush");
        CheckoutWalletMessage.Text = L(checkoutWalletFailed ? "CheckoutWalletUnavailable"
            : loadingCheckoutOptions ? "CheckoutValidating"
            : checkoutCoupons.Count == 0 ? "CheckoutWalletEmpty" : "CheckoutWalletSelect");
        CheckoutWalletPopup.DataContext = viewModel;
        // Each row shows the plan price minus the coupon Amount. PriceFen 3000 with Amount 2500
        // gives "−¥5.00". Expires uses the local short date format.
        CheckoutWalletRows.ItemsSource = plan is null ? null : checkoutCoupons.Select(coupon =>
            new { coupon.Code,
                Expires = coupon.ExpiresAt.ToLocalTime().ToString("d"),
                Savings = $"−¥{(plan.PriceFen - coupon.Amount) / 100m:F2}"
            }).ToArray();
        // The automatic option is hidden when the wallet is empty, and every wallet control is
        // disabled while options load.
        WalletAutomaticButton.Visibility = checkoutCoupons.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        WalletAutomaticButton.IsEnabled = WalletNoCouponButton.IsEnabled = CheckoutWalletRows.IsEnabled = !loadingCheckoutOptions;
        WalletRetryButton.Visibility = checkoutWalletFailed ? Visibility.Visible : Visibility.Collapsed;
        // ItemStatus marks the chosen payment method for UI automation clients such as screen
        // readers.
        System.Windows.Automation.AutomationProperties.SetItemStatus(CheckoutAlipay,
            checkoutMethod == "alipay" ? "Selected" : "");
        System.Windows.Automation.AutomationProperties.SetItemStatus(CheckoutWeChat,
            checkoutMethod == "wxpay" ? "Selected" : "");
        // Retry appears only when signed in and idle, with no current quote and with a status
        // message shown.
        CheckoutRetryButton.Visibility = signedIn && !loadingCheckoutOptions && quote is null && CheckoutStatusText.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Shows the quote Amount when a quote exists, else the plan price; fen divided by 100, so
        // 1990 shows as ¥19.90.
        CheckoutPriceText.Text = plan is null ? "—" : $"¥{(quote?.Amount ?? plan.PriceFen) / 100m:F2}";
        var hasDiscount = quote is { Discount: > 0 };
        CheckoutDiscountTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, hasDiscount ? "CheckoutSavingsBrush" : "MutedBrush");
        CheckoutDiscountText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, hasDiscount ? "CheckoutSavingsBrush" : "MutedBrush");
        // The minus sign appears only for a positive discount; a zero discount reads ¥0.00.
        CheckoutDiscountText.Text = quote is { } discounted
            ? $"{(discounted.Discount > 0 ? "−" : "")}¥{discounted.Discount / 100m:F2}" : "—";
        CheckoutTotalText.Text = quote is { } payable ? $"¥{payable.Payable / 100m:F2}" : "—";
        CheckoutBrowserHint.Text = L(loadingCheckoutOptions ? "CheckoutValidating" : "CheckoutBrowser");
        RenderEntitlement();
        // Keeps the code popup's button in sync with the loading flags changed here.
        if (CheckoutCodePopup.IsOpen) RenderCheckoutDraft();
    }

    /// <summary>
    /// A null from PromptForName means cancel. After the rename, the device list is fetched again
    /// rather than edited locally, and failures go to ShowError.
    /// </summary>
    async void RenameDevice_Click(object sender, RoutedEventArgs e)
    {
        if (authSession is null || sender is not FrameworkElement { DataContext: DeviceView device }) return;
        var name = PromptForName(device.Name);
        if (name is null) return;
        try
        {
            await controlPlane.RenameDeviceAsync(authSession, device.Id, name);
            viewModel.Account.ReplaceDevices(await controlPlane.DevicesAsync(authSession));
            ShowMessage(L("DeviceUpdated"));
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Removing the current device first disconnects when the connection state requires it. After
    /// the delete it signs out through Logout_Click. Removing any other device only reloads the
    /// list.
    /// </summary>
    async void RemoveDevice_Click(object sender, RoutedEventArgs e)
    {
        if (authSession is null || sender is not FrameworkElement { DataContext: DeviceView selected }) return;
        var message = selected.Current ? L("RemoveCurrentPrompt") : L("RemoveNamedPrompt", selected.Name);
        if (!ConfirmDialog(L("RemoveDeviceTitle"), message, true)) return;
        try
        {
            if (selected.Current && ConnectionStateMachine.RequiresDisconnect(state.Current)) await DisconnectAsync();
            await controlPlane.DeleteDeviceAsync(authSession, selected.Id);
            if (selected.Current) Logout_Click(sender, e);
            else viewModel.Account.ReplaceDevices(await controlPlane.DevicesAsync(authSession));
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Copies only a non-blank code.
    /// </summary>
    void CopyReferral_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(referralCode)) return;
        WindowsClipboard.SetText(referralCode);
        ShowMessage(L("ReferralCopied"));
    }

    /// <summary>
    /// Copies only a non-blank link.
    /// </summary>
    void CopyReferralLink_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(referralShareUrl)) return;
        WindowsClipboard.SetText(referralShareUrl);
        ShowMessage(L("ReferralLinkCopied"));
    }

    /// <summary>
    /// Builds the invite text from the code and appends the link only when TrustedWebUrl.Resolve
    /// returns a Uri. The clipboard is written only after the dialog is confirmed.
    /// </summary>
    void ShareReferral_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(referralCode)) return;
        var text = L("DesktopInviteText", referralCode);
        if (TrustedWebUrl.Resolve(referralShareUrl) is { } url) text += Environment.NewLine + url.AbsoluteUri;
        var confirmationDialog = new BrandDialog(this, L("DesktopShareInvite"),
            text, L("DesktopCopyShare"), L("Cancel"));
        if (confirmationDialog.ShowDialog() != true) return;
        WindowsClipboard.SetText(text);
        ShowMessage(L("ReferralLinkCopied"));
    }

    /// <summary>
    /// Refreshes first so the copied report is current.
    /// </summary>
    void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        RefreshDiagnostics();
        WindowsClipboard.SetText(viewModel.Account.Diagnostics);
        ShowMessage(L("DiagnosticsCopied"));
    }

    /// <summary>
    /// The Tag chooses one of four configured URLs. An unknown tag or unset URL shows a message
    /// instead. UseShellExecute hands the link to the system's default handler.
    /// </summary>
    void LegalLink_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string name }) return;
        var urls = BuildConfiguration.Current;
        var url = name switch { "terms" => urls.Terms, "privacy" => urls.Privacy, "fair" => urls.FairUse, "support" => urls.Support, _ => null };
        if (url is null) { ShowMessage(L("LegalUnavailable"), true); return; }
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// The exportingDiagnostics flag and the disabled button stop overlapping exports. The finally
    /// block resets both, including after a cancelled dialog, because a return inside try still
    /// runs finally.
    /// </summary>
    async void ExportDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (exportingDiagnostics) return;
        exportingDiagnostics = true;
        if (sender is System.Windows.Controls.Button exportButton) exportButton.IsEnabled = false;
        try
        {
            DiagnosticLog.Write("diagnostics.export");
            RefreshDiagnostics();
            var report = viewModel.Account.Diagnostics;
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = L("JsonFilter"),
                FileName = $"alrania-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.json"
            };
            if (dialog.ShowDialog() != true) return;
            // The report must parse as a JSON object. Anything else throws, which ShowError
            // reports.
            var document = System.Text.Json.Nodes.JsonNode.Parse(report)!.AsObject();
            // Service events are read only after a file is chosen, then stored under
            // "serviceEvents" and written with indentation.
            var events = await DiagnosticLog.ReadServiceRecentAsync();
            document["serviceEvents"] = System.Text.Json.Nodes.JsonNode.Parse(events.GetRawText());
            report = document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(dialog.FileName, report);
        }
        catch (Exception ex) { ShowError(ex); }
        finally
        {
            exportingDiagnostics = false;
            if (sender is System.Windows.Controls.Button button) button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replays the first start, signed out only: a click puts the automatic account aside
    /// (SessionStore.ResetFirstUseForTesting), so the automatic start and the welcome registration
    /// are offered again; the next click, with that backup present, puts it back.
    /// </summary>
    void FirstUseDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Skipped while authentication runs.
        if (authenticationRunning) return;
        try
        {
            try { sessions.ResetFirstUseForTesting(false); }
            catch (InvalidOperationException ex) when (ex.Message == "FirstUseTestBackupExists") { sessions.ResetFirstUseForTesting(true); }
            // Set in both branches. The auth form is redrawn only if the login panel is visible.
            welcomeRegistrationReady = true;
            if (LoginPanel.Visibility == Visibility.Visible) SetAuthFlow(currentAuthFlow);
            ShowMessage(L("OperationCompleted"), false);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Steps run in order: automatic registration off, disconnect if needed, server logout, then
    /// local clearing. Server logout failures are swallowed so the local sign-out always completes.
    /// </summary>
    async void Logout_Click(object sender, RoutedEventArgs e)
    {
        sessions.DisableAutomaticRegistration();
        if (ConnectionStateMachine.RequiresDisconnect(state.Current)) await DisconnectAsync();
        if (authSession is not null) try { await controlPlane.LogoutAsync(authSession); } catch { }
        sessions.Clear();
        ResetAccountUI();
    }

    /// <summary>
    /// Returns every account-bound field and control to the signed-out state. Only AnyTLSOnly
    /// builds also clear reconnect and tunnel state.
    /// </summary>
    void ResetAccountUI()
    {
        couponReminderOwner = null;
        publicIp = accountNumber = null;
        SecurityPublicIP.Text = SecurityAccountNumber.Text = SecurityEmail.Text =
            AccountAvatar.Text = AccountDisplayName.Text = "";
        // In AnyTLSOnly builds, reconnecting is disabled and connectionIntentGeneration is
        // incremented atomically. The profile stays, but without ShadowTLS.
        if (BuildConfiguration.Current.AnyTLSOnly)
        {
            reconnectEligible = false;
            Interlocked.Increment(ref connectionIntentGeneration);
            profile = profile is null ? null : profile with { ShadowTLS = null };
        }
        // Cancels probes started for the old account and replaces the token so later probes can
        // start.
        latencyProbeCancellation.Cancel();
        latencyProbeCancellation = new CancellationTokenSource();
        accountDetailsLoaded = false;
        pendingLoginAction = PendingLoginAction.None;
        authSession = null;
        preparedLatencyBootstraps.Clear();
        CloseSupport();
        // When the support tab is selected, support is closed and then opened again for the
        // signed-out state, without awaiting.
        if (ReferenceEquals(MainNavigation.SelectedItem, OnlineSupportTab)) OpenSupportAsync();
        activePaymentOrder = recentPaymentOrder = null; paymentMonitorRevision++; checkoutRevision++;
        preferredPlanId = null; selectedPeriod = null; loadingCheckoutOptions = false;
        checkoutQuote = null; quotedPlanId = null; checkoutCoupons = []; checkoutWalletFailed = forceCheckoutQuote = false; checkoutCouponCode = "";
        // Restores the checkout defaults: the "alipay" method and the Automatic promotion.
        checkoutMethod = "alipay"; checkoutPromotion = CheckoutPromotion.Automatic; checkoutExpiryTimer.Stop();
        CheckoutWalletPopup.IsOpen = CheckoutCodePopup.IsOpen = false;
        CheckoutCodeText.Clear(); CheckoutStatusText.Text = "";
        RenderCheckout(); paymentSyncPending = false; RenderPayment();
        homeAnnouncementTimer.Stop();
        homeAnnouncements = [];
        displayedHomeAnnouncement = null;
        nextAnnouncementFetch = default;
        HomeAnnouncement.Visibility = Visibility.Collapsed;
        HomeAnnouncement.IsExpanded = false;
        HomeAnnouncementSummary.Text = HomeAnnouncementBody.Text = "";
        remoteDataState = RemoteDataState.Fresh;
        entitlement = null;
        subscription = null;
        ApplyPlanPeriod(null);
        pendingTelemetryDisclosure = null;
        TelemetryPanel.Visibility = Visibility.Collapsed;
        TelemetryErrorText.Visibility = Visibility.Collapsed;
        referral = null;
        referralCode = referralShareUrl = "";
        CopyReferralLinkButton.Visibility = Visibility.Collapsed;
        viewModel.Account.Subtitle = L("AccountSubtitle");
        viewModel.Account.SignedIn = false;
        viewModel.Account.Referral = "—";
        viewModel.Account.ReplaceDevices(Array.Empty<DeviceView>());
        viewModel.Account.ReplaceOrders(Array.Empty<OrderView>());
        viewModel.Account.ReplaceFeatures(Array.Empty<SessionView>(),
            Array.Empty<NotificationView>(), Array.Empty<TicketView>(), Array.Empty<RefundView>());
        viewModel.Account.ReplaceTicketMessages(Array.Empty<TicketMessageView>());
        TicketConversationPanel.Visibility = Visibility.Collapsed;
        UpdateAccountEmptyStates();
        AccountRefreshPanel.Visibility = Visibility.Collapsed;
        // UpdatePanel is hidden only outside AnyTLSOnly builds.
        if (!BuildConfiguration.Current.AnyTLSOnly) UpdatePanel.Visibility = Visibility.Collapsed;
        ReferralPanel.Visibility = DevicePanel.Visibility = LogoutButton.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Collapsed; MainNavigation.IsEnabled = true;
        RenderUsageDetails([], []); AccountLoadingPanel.Visibility = Visibility.Collapsed;
        EmailBox.IsEnabled = true; EmailBox.Text = "";
        SetAuthFlow(AuthFlow.Login);
        ShowAccountOverview(); RenderEntitlement();
    }

    /// <summary>
    /// Does nothing while the welcome registration panel is visible. Otherwise it stores the action
    /// to resume and locks navigation. AnyTLSOnly builds open the automatic flow without a message.
    /// </summary>
    void RequireLogin(PendingLoginAction action = PendingLoginAction.None)
    {
        if (WelcomeRegistrationPanel.Visibility == Visibility.Visible) return;
        pendingLoginAction = action; LoginPanel.Visibility = Visibility.Visible; MainNavigation.IsEnabled = false;
        SetAuthFlow(BuildConfiguration.Current.AnyTLSOnly ? AuthFlow.Automatic : AuthFlow.Login);
        if (!BuildConfiguration.Current.AnyTLSOnly) ShowMessage(L("LoginToContinue"));
    }
    void OpenLogin_Click(object sender, RoutedEventArgs e) => RequireLogin();
    /// <summary>
    /// Refused during authentication. Otherwise it unlocks navigation and clears the pending
    /// action, QR scan, password fields and auth message.
    /// </summary>
    void CloseLogin_Click(object sender, RoutedEventArgs e)
    {
        if (authenticationRunning) return;
        LoginPanel.Visibility = Visibility.Collapsed; MainNavigation.IsEnabled = true;
        pendingLoginAction = PendingLoginAction.None; ResetQrScan(); ClearPasswordFields(); HideAuthMessage();
    }
    /// <summary>
    /// Ignored while authentication runs.
    /// </summary>
    void AuthBack_Click(object sender, RoutedEventArgs e)
    {
        // The Login and Qr flows go back to the landing (automatic) form. Every other flow goes back to Login.
        if (!authenticationRunning) SetAuthFlow(
            currentAuthFlow == AuthFlow.Login || currentAuthFlow == AuthFlow.Qr
                ? AuthFlow.Automatic : AuthFlow.Login);
    }
}
