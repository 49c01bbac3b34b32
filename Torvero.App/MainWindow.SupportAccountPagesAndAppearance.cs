/*
 * Runs the support chat tab, the account subpages and their refresh, the appearance settings,
 * re-rendering after a language change, and loading of the tunnel profile. The chat opens only
 * when its tab is selected. A session is fetched and a WebView2 is hosted in SupportWebHost, and
 * the page's callbacks are marshalled back onto the dispatcher. Each callback is checked against a
 * lifetime token and the account the chat opened for, so callbacks from a closed chat or a
 * previous account are ignored. CloseSupport tears that state down, and FailSupport also shows a
 * retry path. Appearance clicks go through ThemeManager and LocaleManager and then refresh the
 * highlighted buttons.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Torvero.App.Models;
using Torvero.App.Services;

namespace Torvero.App;

public partial class MainWindow : Window
{
    private void AuthOverlay_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape closes the overlay the same way the close button does, and is marked handled so
        // nothing else reacts to it.
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        CloseLogin_Click(sender, e);
    }

    private void OpenSupport_Click(object sender, RoutedEventArgs e)
    {
        // While a sign-in is running with the login panel open, the click is ignored. Otherwise an
        // open login panel is closed before switching tabs.
        if (authenticationRunning && LoginPanel.Visibility == Visibility.Visible) return;
        if (LoginPanel.Visibility == Visibility.Visible) CloseLogin_Click(sender, e);
        MainNavigation.SelectedItem = OnlineSupportTab;
    }

    private void OpenUsage_Click(object sender, RoutedEventArgs e)
        => MainNavigation.SelectedItem = UsageTab;

    private void OpenPlans_Click(object sender, RoutedEventArgs e)
        => MainNavigation.SelectedItem = PlansTab;

    private void OpenOrders_Click(object sender, RoutedEventArgs e)
    {
        // Orders are shown in the benefits section, and ShowAccountSection asks for sign-in
        // instead when nobody is signed in.
        MainNavigation.SelectedItem = AccountTab;
        ShowAccountSection("benefits");
    }

    private async void SupportRetry_Click(object sender, RoutedEventArgs e) => await OpenSupportAsync();

    private void CloseSupport()
    {
        // Clearing supportReady makes SetSupportVisibilityAsync do nothing from here on, and
        // clearing the unread flag removes the header dot.
        supportReady = supportUnread = false;
        RenderSupportBadge();
        // Cancelling the lifetime token makes IsSupportStillCurrent false for every pending
        // callback and continuation of this chat, so they are dropped.
        supportLifetime?.Cancel();
        supportLifetime?.Dispose();
        supportLifetime = null;
        // The hosted view is disposed and detached, so the next OpenSupportAsync builds a fresh
        // one.
        if (SupportWebHost.Content is IDisposable disposable) disposable.Dispose();
        SupportWebHost.Content = null;
    }

    /// <summary>
    /// A support callback still counts while its lifetime token is live and the account is the one
    /// it opened for; a chat opened signed out stays current only while nobody is signed in.
    /// </summary>
    private bool IsSupportStillCurrent(CancellationToken token, AuthSession? owner)
        => !token.IsCancellationRequested && (owner is not null ? OwnsAccount(owner) : authSession is null);

    /// <summary>
    /// The chat is closed before the retry UI shows, so no half-open session stays behind the
    /// status, e.g. a timed-out start leaves "SupportUnavailable" with the retry button.
    /// </summary>
    private void FailSupport()
    {
        CloseSupport();
        SupportStatus.Visibility = SupportRetryButton.Visibility = Visibility.Visible;
        // The offline banner is hidden because the chat it described is gone.
        SupportOfflineBanner.Visibility = Visibility.Collapsed;
        SupportStatusText.Text = L("SupportUnavailable");
    }

    /// <summary>
    /// Only whether anything is unread is kept, not the count: the tab header gets its dot.
    /// </summary>
    private void SupportUnreadChanged(bool unread)
    {
        supportUnread = unread;
        RenderSupportBadge();
    }

    private void RenderSupportBadge()
    {
        // The unread header is a fixed string taken from L at this moment. The else branch
        // restores the resource reference, so the plain title follows the resource again.
        if (supportUnread) OnlineSupportTab.Header = L("OnlineSupportTitle") + " •";
        else OnlineSupportTab.SetResourceReference(HeaderedContentControl.HeaderProperty, "OnlineSupportTitle");
    }

    private async Task SetSupportVisibilityAsync(bool open)
    {
        // Returns silently until loading has finished and the host holds a WebView2 whose
        // CoreWebView2 is initialized.
        if (!supportReady || SupportWebHost.Content is not Microsoft.Web.WebView2.Wpf.WebView2 view || view.CoreWebView2 is not { } core) return;
        try
        {
            // The page is told it is visible only when asked to open and the window is active; for
            // example, open=true on an inactive window sends false.
            var script = open && IsActive ? "true" : "false";
            // The doubled braces are interpolation escapes that produce the single braces of the
            // script's object literal.
            await core.ExecuteScriptAsync($"window.dispatchEvent(new CustomEvent('alrania-support-visibility', {{ detail: {script} }}));");
        }
        catch (Exception ex) { DiagnosticLog.Write("support.visibility", ex); }
    }

    private async Task OpenSupportAsync()
    {
        // Does nothing once exit has been requested, or when another tab is selected.
        if (exitRequested || MainNavigation.SelectedItem != OnlineSupportTab) return;
        // An existing chat, even one still loading, is only re-signalled as visible. The signal is
        // skipped until supportReady is set.
        if (supportLifetime is not null) { await SetSupportVisibilityAsync(true); return; }
        var owner = authSession;
        supportLifetime = new CancellationTokenSource();
        var token = supportLifetime.Token;
        // The startup token follows the lifetime token and also cancels after 25 seconds, bounding
        // the session fetch and the page start. The lifetime token keeps running after startup.
        using var startup = CancellationTokenSource.CreateLinkedTokenSource(token);
        startup.CancelAfter(TimeSpan.FromSeconds(25));
        SupportStatus.Visibility = Visibility.Visible;
        SupportStatusText.Text = L("SupportConnecting");
        SupportRetryButton.Visibility = SupportOfflineBanner.Visibility = Visibility.Collapsed;
        try
        {
            // Signed out, the session is requested with no account; signed in, it goes through
            // WithAuthenticatedAsync. WaitAsync throws on cancellation or timeout, which lands in
            // the catch and leads to FailSupport if the chat is still current.
            var session = await (owner is null
                ? controlPlane.SupportSessionAsync(null)
                : WithAuthenticatedAsync(account => controlPlane.SupportSessionAsync(account))).WaitAsync(startup.Token);
            // Checked again after every await, because the user may have signed out or
            // CloseSupport may have cancelled in the meantime.
            if (!IsSupportStillCurrent(token, owner)) return;
            var view = new Microsoft.Web.WebView2.Wpf.WebView2();
            SupportWebHost.Content = view;
            // Yielding at Loaded priority lets the new control be loaded into the visual tree
            // before the page is started on it.
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            if (!IsSupportStillCurrent(token, owner)) return;
            // Arguments are the anonymous flag, a visibility predicate, and callbacks for offline
            // state, unread count, close and failure. Each callback re-checks currency on the UI
            // thread before touching the window.
            await DesktopWebView.OpenSupportAsync(
                view, session.Page, session.BaseUri, session.Values, owner is null,
                () => MainNavigation.SelectedItem == OnlineSupportTab && IsActive,
                offline => Dispatcher.Invoke(() => { if (IsSupportStillCurrent(token, owner)) SupportOfflineBanner.Visibility = offline ? Visibility.Visible : Visibility.Collapsed; }),
                unread => Dispatcher.Invoke(() => { if (IsSupportStillCurrent(token, owner)) SupportUnreadChanged(unread > 0); }),
                // Closing and failing are queued, so they run after the page's message is handled.
                () => Dispatcher.BeginInvoke(new Action(() => { if (IsSupportStillCurrent(token, owner) && MainNavigation.SelectedItem == OnlineSupportTab) { MainNavigation.SelectedItem = AccountTab; ShowAccountOverview(); } })),
                () => Dispatcher.BeginInvoke(new Action(() => { if (IsSupportStillCurrent(token, owner)) FailSupport(); })), token, startup.Token);
            if (!IsSupportStillCurrent(token, owner)) return;
            // Set only after the page has started, so earlier visibility signals are skipped and
            // this call sends the current state.
            supportReady = true;
            SupportStatus.Visibility = Visibility.Collapsed;
            await SetSupportVisibilityAsync(MainNavigation.SelectedItem == OnlineSupportTab && IsActive);
        }
        catch (Exception ex)
        {
            // Errors from a stale chat, including cancellation by CloseSupport, are dropped
            // without logging, so a newer chat's state stays untouched.
            if (!IsSupportStillCurrent(token, owner)) return;
            DiagnosticLog.Write("support.loading", ex);
            FailSupport();
        }
    }

    private void AccountSection_Click(object sender, RoutedEventArgs e)
    {
        // The section name is the sender's Tag; senders without a string Tag are ignored.
        if (sender is FrameworkElement { Tag: string section }) ShowAccountSection(section);
    }

    private void ShowAccountSection(string section)
    {
        // Security and benefits need an account, so the login prompt opens with no pending action
        // and the panels stay as they were.
        if (authSession is null && (section == "security" || section == "benefits"))
        {
            RequireLogin(PendingLoginAction.None);
            return;
        }
        // An unrecognised section name hides every panel, the overview included.
        AccountOverviewPanel.Visibility = Visibility.Collapsed;
        AccountSecurityPanel.Visibility = section == "security" ? Visibility.Visible : Visibility.Collapsed;
        AccountBenefitsPanel.Visibility = section == "benefits" ? Visibility.Visible : Visibility.Collapsed;
        AccountSupportPanel.Visibility = section == "support" ? Visibility.Visible : Visibility.Collapsed;
        AccountNetworkPanel.Visibility = section == "network" ? Visibility.Visible : Visibility.Collapsed;
        AccountAppearancePanel.Visibility = section == "appearance" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AccountBack_Click(object sender, RoutedEventArgs e) => ShowAccountOverview();

    private async void RefreshAccount_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while signed out or while an account load or connection request is running.
        if (authSession is null || accountDetailsLoading || connectionRequestRunning) return;
        // In AnyTLSOnly builds outside the account tab, only the account data is reloaded,
        // followed by usage details if the usage tab is showing. On error the message is shown and
        // usage is not loaded.
        if (BuildConfiguration.Current.AnyTLSOnly && MainNavigation.SelectedItem != AccountTab)
        {
            try { await LoadAccountAsync(false); }
            catch (Exception ex) { ShowError(ex, true); return; }
            if (MainNavigation.SelectedItem == UsageTab) await LoadUsageDetailsAsync();
            return;
        }
        await LoadAccountPageAsync(force: true);
    }

    private async Task LoadAccountPageAsync(bool force = false)
    {
        var owner = authSession;
        // Skips when signed out, when a load or connection request is running, or when details are
        // already loaded and the call is not forced.
        if (owner is null || accountDetailsLoading || connectionRequestRunning || (!force && accountDetailsLoaded)) return;
        accountDetailsLoading = true;
        try { await LoadAccountAsync(true); }
        catch (Exception ex)
        {
            // Errors are reported only if the same account is still signed in. AnyTLSOnly builds
            // mark the details unloaded and show the refresh panel so a later call retries; other
            // builds show the error.
            if (OwnsAccount(owner))
            {
                DiagnosticLog.Write("account.details-refresh", ex);
                if (BuildConfiguration.Current.AnyTLSOnly) { accountDetailsLoaded = false; AccountRefreshPanel.Visibility = Visibility.Visible; } else ShowError(ex, true);
            }
        }
        finally { accountDetailsLoading = false; AccountLoadingPanel.Visibility = Visibility.Collapsed; }
    }

    private void ShowAccountOverview()
    {
        AccountOverviewPanel.Visibility = Visibility.Visible;
        AccountSecurityPanel.Visibility = AccountBenefitsPanel.Visibility =
            AccountSupportPanel.Visibility = AccountNetworkPanel.Visibility = AccountAppearancePanel.Visibility = Visibility.Collapsed;
    }

    private void ThemeMode_Click(object sender, RoutedEventArgs e)
    {
        // Tags that don't parse as a ThemeMode are ignored.
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out ThemeMode mode))
        {
            ThemeManager.Set(mode);
            UpdateAppearanceSummary();
        }
    }

    private void ThemePalette_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out ThemePalette palette))
        {
            ThemeManager.SetPalette(palette);
            UpdateAppearanceSummary();
        }
    }

    private void AppearanceLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AppearanceLanguage?.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        // The language is set only when it differs, so UpdateAppearanceSummary selecting the
        // current language does not set it again.
        if (Enum.TryParse(tag, out LanguageMode mode) && mode != LocaleManager.Current) LocaleManager.Set(mode);
    }

    private void UpdateAppearanceSummary()
    {
        // The resource key is "Theme" followed by the palette's enum name.
        CurrentPaletteText.Text = L($"Theme{ThemeManager.CurrentPalette}");
        MarkSelected([QuickAurora, QuickOcean, QuickSakura, QuickMint, QuickSunset, QuickCyber, QuickGraphite, QuickChampagne], ThemeManager.CurrentPalette.ToString());
        MarkSelected([QuickSystem, QuickLight, QuickDark], ThemeManager.Current.ToString());
        // When no item's Tag matches the current language, the selection becomes null.
        AppearanceLanguage.SelectedItem = AppearanceLanguage.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag?.ToString() == LocaleManager.Current.ToString());
    }

    private void MarkSelected(IEnumerable<Button> buttons, string selected)
    {
        foreach (var button in buttons)
        {
            // Tags are compared ordinally with the enum name. The active button gets a 3-unit
            // primary border, bold text and the "Selected" automation item status; the others are
            // reset.
            var active = string.Equals(button.Tag?.ToString(), selected, StringComparison.Ordinal);
            button.BorderThickness = new Thickness(active ? 3 : 1);
            button.BorderBrush = (Brush)FindResource(active ? "PrimaryBrush" : "CardBorderBrush");
            button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
            System.Windows.Automation.AutomationProperties.SetItemStatus(button, active ? "Selected" : "");
        }
    }

    private void LocaleManager_Changed(object? sender, EventArgs e)
    {
        // Invoke runs the whole refresh on the window's dispatcher and blocks the caller until it
        // finishes.
        Dispatcher.Invoke(() =>
        {
            Title = L("ProductName");
            VersionText.Text = L("ProductName") + " " + OnlineUpdater.DisplayVersion;
            // Nodes are re-fed from the stored list and each default view is refreshed, so items
            // in these collections are rendered again under the new language.
            viewModel.Nodes.Replace(nodes);
            foreach (var view in new System.Collections.IEnumerable[] { viewModel.Nodes.Items, viewModel.Nodes.RecommendedItems, viewModel.Nodes.OtherItems, viewModel.Plans.Items, viewModel.Account.Devices, viewModel.Account.Orders,
                viewModel.Account.Sessions, viewModel.Account.Notifications, viewModel.Account.Tickets, viewModel.Account.Refunds })
                System.Windows.Data.CollectionViewSource.GetDefaultView(view)?.Refresh();
            viewModel.Account.Subtitle = authSession is null ? L("AccountSubtitle") : AccountIdentity(authSession);
            if (referral is not null)
            {
                // At most five rewards are listed. Remaining quota is clamped at zero, so quota 10
                // with 12 used shows 0, and a missing expiry falls back to the current time.
                var rewards = referral.Rewards.Take(5).Select(reward => reward.Active
                    ? L("RewardDetail", FormatBytes(Math.Max(0, reward.QuotaBytes - reward.UsedBytes)), reward.ExpiresAt ?? DateTimeOffset.UtcNow)
                    : L("RewardExpired"));
                // The summary line comes first, followed by one line per reward.
                viewModel.Account.Referral = string.Join(Environment.NewLine,
                    new[] { L("ReferralFormat", referralCode, referral.InvitedCount, referral.ActiveRewards) }.Concat(rewards));
            }
            RenderSelectedNode();
            ApplyPlanPeriod(selectedPeriod);
            RenderUsageTrend();
            RenderEntitlement();
            ApplyStateLabels(state.Current);
            if (availableRelease is not null) UpdateText.Text = L("UpdateAvailableFormat", availableRelease.Version, availableRelease.Notes);
            UpdateAppearanceSummary();
            // The login texts are rebuilt only while the login panel is visible.
            if (LoginPanel.Visibility == Visibility.Visible)
            {
                SetAuthFlow(currentAuthFlow, false);
                RefreshAuthMessage();
            }
            UpdateTrayLanguage();
            RefreshDiagnostics();
        });
    }

    private TunnelProfile? LoadProfile()
    {
        // Without a profile file this returns null and leaves the profile field and display
        // unchanged.
        if (!File.Exists(AppPaths.ProfilePath)) return null;
        // The field is assigned before rendering because RenderProfile reads it; parse errors
        // propagate to the caller.
        profile = TunnelProfile.Parse(File.ReadAllText(AppPaths.ProfilePath));
        RenderProfile();
        return profile;
    }

    private void RenderProfile()
    {
        if (profile is null) return;
        viewModel.NodeName = profile.DisplayName;
        viewModel.NodeSummary = L("VerifiedNode");
        // The security summary reads "Protected" when the profile's IPv6 flag is on and "Off"
        // otherwise.
        viewModel.Home.SecuritySummary = L("SecurityFormat", L(profile.Tun.Ipv6Enabled ? "Protected" : "Off"));
    }
}
