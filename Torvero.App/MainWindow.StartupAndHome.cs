/*
 * Wires the window's services, timers and event handlers in the constructor. MainWindow_Loaded
 * then restores the saved session, asks the tunnel service for its status, adopts a connection
 * that is already running, loads the account and may auto-connect. Timers drive the periodic work:
 * connection monitoring every second, session and latency refresh every 30 seconds, update checks
 * every hour in AnyTLSOnly builds, and announcement refreshes at computed times. Flags such as
 * initialLoadComplete, exitRequested and authSession gate the asynchronous work, and results are
 * checked with OwnsAccount and connectionIntentGeneration before they are applied. The home-tab
 * extras (welcome registration, announcements, wallet coupon reminder) run on activation and on
 * tab changes once loading is done.
 */
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Torvero.App.Models;
using Torvero.App.Services;
using Torvero.App.Views;

namespace Torvero.App;

public partial class MainWindow
{
    private readonly OnlineUpdater onlineUpdater = new();
    /// <summary>
    /// Ticks MonitorConnection every second; Loaded starts it when it adopts a connection the
    /// service already reports as running.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Every 30 seconds refreshes the session and, once initialLoadComplete is set, starts a
    /// latency refresh of the nodes without awaiting it.
    /// </summary>
    private readonly DispatcherTimer sessionTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Runs quiet update checks every hour; Loaded starts it only in AnyTLSOnly builds.
    /// </summary>
    private readonly DispatcherTimer updateCheckTimer = new() { Interval = TimeSpan.FromHours(1) };
    private readonly Queue<object> stateEvents = new();
    private readonly ViewModels.MainViewModel viewModel = new();
    private readonly System.Windows.Forms.NotifyIcon tray = new();
    /// <summary>The page a clicked tray balloon opens; null opens nothing.</summary>
    private string? notificationUrl;
    private IReadOnlyList<NodeView> nodes = [];
    private string selectedNodeId = "auto";
    private string referralCode = "";
    private string referralShareUrl = "";
    private string checkoutCouponCode = "";
    private string checkoutMethod = "alipay";
    private readonly DispatcherTimer checkoutExpiryTimer = new();
    /// <summary>
    /// The wallet coupons of the selected plan as CheckoutCouponsAsync gives them: Amount is what
    /// remains to pay with the coupon, so on a 3000 plan an Amount of 2000 saves 1000.
    /// </summary>
    private IReadOnlyList<(string Code, long Amount, DateTimeOffset ExpiresAt)> checkoutCoupons = [];
    /// <summary>
    /// Created with two slots, so at most two holders can be inside it at once.
    /// </summary>
    private readonly SemaphoreSlim latencyProbeGate = new(2, 2);
    private readonly Dictionary<string, Task<long?>> latencyProbeTasks = [];
    private readonly Dictionary<string, (string Key, string Token, long PreparedAt, BootstrapProfile Bootstrap)> preparedLatencyBootstraps = [];
    private CancellationTokenSource latencyProbeCancellation = new();
    /// <summary>
    /// A single slot, so only one holder at a time.
    /// </summary>
    private readonly SemaphoreSlim sessionRefreshGate = new(1, 1);
    private readonly SystemProxyController systemProxy = new();
    /// <summary>
    /// Default mode until Loaded replaces it with the mode the tunnel service reports.
    /// </summary>
    private string activeConnectionMode = "tun";
    private readonly Queue<long> latencySamples = new();
    private string lastConnectedNodeId = "";
    private string preferredTunnelVerification = "cp.cloudflare.com";
    private string preferredProxyVerification = "cp.cloudflare.com";
    /// <summary>
    /// Its interval is recomputed on each RefreshHomeAnnouncementAsync run, so it fires at the next
    /// due fetch or announcement end.
    /// </summary>
    private readonly DispatcherTimer homeAnnouncementTimer = new();
    private IReadOnlyList<AnnouncementView> homeAnnouncements = [];
    private IReadOnlyList<DailyUsageView> dailyUsage = [];
    private int usageDays = 7;
    private string reconnectFailureCode = "";
    public MainWindow(AppServices services)
    {
        credentials = services.Credentials;
        sessions = services.Sessions;
        controlPlane = services.ControlPlane;
        renderer = services.ConfigRenderer;
        statsReader = services.Stats;
        tunnelService = services.TunnelService;
        routingSettings = services.RoutingSettings;
        state = services.ConnectionState;
        // Settings are read twice, once for each stored node id.
        selectedNodeId = routingSettings.Read().SelectedNodeId;
        lastConnectedNodeId = routingSettings.Read().LastConnectedNodeId;
        // Must run before any named element below (CheckOnlineUpdateButton, VersionText,
        // MainNavigation) is touched.
        InitializeComponent();
        // The online update button exists only in AnyTLSOnly builds; the version text uses
        // OnlineUpdater.DisplayVersion there and a fixed string otherwise.
        CheckOnlineUpdateButton.Visibility = BuildConfiguration.Current.AnyTLSOnly ? Visibility.Visible : Visibility.Collapsed;
        Title = L("ProductName");
        VersionText.Text = L("ProductName") + " " + (BuildConfiguration.Current.AnyTLSOnly
            ? OnlineUpdater.DisplayVersion
            : "0.2.0-beta.4");
        DataContext = viewModel;
        LocaleManager.Changed += LocaleManager_Changed;
        SystemParameters.StaticPropertyChanged += SystemParameters_Changed;
        UpdateAppearanceSummary();
        LegacySettingsMigrator.Migrate();
        FirstUseDiagnosticsButton.Visibility = Visibility.Visible;
        AppPaths.Ensure();
        InitializeTray();
        // One-shot: the timer stops itself on the first tick and reloads checkout with a fresh
        // wallet only if the Plans tab is still selected.
        checkoutExpiryTimer.Tick += async (_, _) =>
        {
            checkoutExpiryTimer.Stop();
            if (MainNavigation.SelectedItem == PlansTab) await LoadCheckoutOptionsAsync(refreshWallet: true);
        };
        // SelectionChanged bubbles up from selectors nested inside the tabs, so the Source check
        // keeps the tab-switch work to changes of MainNavigation itself.
        MainNavigation.SelectionChanged += async (_, args) =>
        {
            if (args.Source == MainNavigation)
            {
                _ = RefreshHomeAnnouncementAsync();
                _ = RefreshHomeCouponReminderAsync();
                TryShowWelcomeRegistration();
                // Leaving Plans closes both checkout popups and stops the expiry timer, so no
                // reload fires for a tab that is no longer shown.
                if (MainNavigation.SelectedItem != PlansTab) { CheckoutWalletPopup.IsOpen = CheckoutCodePopup.IsOpen = false; checkoutExpiryTimer.Stop(); }
                // The support view is shown only on its own tab and hidden on every other one;
                // Plans also refreshes payment state and checkout options.
                if (MainNavigation.SelectedItem == OnlineSupportTab) _ = OpenSupportAsync();
            else
                {
                    _ = SetSupportVisibilityAsync(false);
                    if (MainNavigation.SelectedItem == PlansTab)
                    {
                        _ = RefreshPaymentAsync();
                        _ = LoadCheckoutOptionsAsync(refreshWallet: true);
                    }
                }
            }
            // Usage and Account data load on tab switch only in AnyTLSOnly builds, after the
            // initial load, while signed in and with no connection request running.
            if (!BuildConfiguration.Current.AnyTLSOnly || args.Source != MainNavigation || !initialLoadComplete || authSession is null || connectionRequestRunning) return;
            if (MainNavigation.SelectedItem == UsageTab)
                await LoadUsageDetailsAsync();
            else if (MainNavigation.SelectedItem == AccountTab)
                await LoadAccountPageAsync(false);
        };
        NodePickerHost.DataContext = viewModel;
        // Two placements are offered: right-aligned below the target with an 8 px gap, then above
        // it. WPF uses the first that fits on screen. E.g. a 260-wide popup under a 300-wide
        // target gets x = 300 − 260 = 40.
        NodePickerPopup.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            new[] { new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width + offset.X, targetSize.Height + 8 + offset.Y), PopupPrimaryAxis.Horizontal),
                    new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width + offset.X, -popupSize.Height - 8 + offset.Y), PopupPrimaryAxis.Horizontal) };
        // The filter runs against the default view of the node list, so every bound list follows
        // the search; it is re-run when SearchQuery changes, and the list scrolls back to the top.
        var nodeResults = CollectionViewSource.GetDefaultView(viewModel.Nodes.Items);
        nodeResults.Filter = item => item is NodeView node && viewModel.Nodes.MatchesSearch(node);
        viewModel.Nodes.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(ViewModels.NodePickerViewModel.SearchQuery)) return;
            nodeResults.Refresh();
            PopupNodeList.ScrollToTop();
        };
        // Builds a dotted globe. Points on a 7-degree grid (latitude −80..80, longitude −180..180)
        // are kept only on the facing hemisphere (cos lat · cos lon > 0) and where the sine/cosine
        // pattern exceeds .15. They are projected onto a circle of radius 90 centred at (91, 91),
        // each drawn as a dot of radius 1 made of two half-circle arcs. E.g. lat 0, lon 0 gives 1
        // > 0 and 0 + 1 > .15, so it is kept at (91, 91).
        var globe = new StreamGeometry();
        using (var draw = globe.Open())
            for (var lat = -80; lat <= 80; lat += 7)
            for (var lon = -180; lon <= 180; lon += 7)
            {
                var latitude = lat * Math.PI / 180;
                var longitude = lon * Math.PI / 180;
                if (Math.Cos(latitude) * Math.Cos(longitude) <= 0 || Math.Sin(longitude * 3.2 + latitude * 1.4) + Math.Cos(latitude * 4.8 - longitude) <= .15) continue;
                var x = 91 + 90 * Math.Cos(latitude) * Math.Sin(longitude);
                var y = 91 - 90 * Math.Sin(latitude);
                draw.BeginFigure(new Point(x - 1, y), true, true);
                draw.ArcTo(new Point(x + 1, y), new Size(1, 1), 0, false, SweepDirection.Clockwise, true, false);
                draw.ArcTo(new Point(x - 1, y), new Size(1, 1), 0, false, SweepDirection.Clockwise, true, false);
            }
        // Freezing makes the geometry read-only, so WPF can share it without tracking changes.
        globe.Freeze();
        ConnectionGlobe.Data = globe;
        // The telemetry panel appears only in builds other than AnyTLSOnly, and only with the
        // --telemetry-preview argument in any letter case.
        if (!BuildConfiguration.Current.AnyTLSOnly && Environment.GetCommandLineArgs().Contains("--telemetry-preview", StringComparer.OrdinalIgnoreCase))
            TelemetryPanel.Visibility = Visibility.Visible;
        updateCheckTimer.Tick += async (_, _) => await CheckUpdatesAsync(quiet: true);
        // The support view follows window activation: it is hidden whenever the window deactivates
        // and comes back only if the support tab is selected.
        Activated += async (_, _) => await SetSupportVisibilityAsync(MainNavigation.SelectedItem == OnlineSupportTab);
        Deactivated += async (_, _) => await SetSupportVisibilityAsync(false);
        timer.Tick += async (_, _) => await MonitorConnection();
        homeAnnouncementTimer.Tick += async (_, _) => await RefreshHomeAnnouncementAsync();
        sessionTimer.Tick += async (_, _) =>
        {
            await RefreshSessionIfNeededAsync();
            if (initialLoadComplete) RefreshNodeLatenciesAsync();
        };
        Loaded += MainWindow_Loaded;
        SizeChanged += (_, _) => ApplyResponsiveLayout();
        Activated += MainWindow_Activated;
        // Losing application focus clears couponReminderOwner, so the next activation can remind
        // the same account again.
        Application.Current.Deactivated += CouponReminder_Deactivated;
        Closing += MainWindow_Closing;
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        // Minimizing hides the window rather than leaving it on the taskbar.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) Hide(); };
    }

    /// <summary>
    /// A window larger than the work area shrinks to it, never below its minimum size, and is moved
    /// back inside it, e.g. the 980×720 window on a 1024×680 work area becomes 980×680 at its top.
    /// </summary>
    private void FitWindowToWorkArea()
    {
        var area = SystemParameters.WorkArea;
        Width = Math.Max(MinWidth, Math.Min(Width, area.Width));
        Height = Math.Max(MinHeight, Math.Min(Height, area.Height));
        // Maximized or minimized windows keep their position; only a normal window is moved.
        if (WindowState != WindowState.Normal) return;
        // Math.Max keeps Clamp's upper bound from dropping below its lower one when MinWidth
        // exceeds the work area. E.g. MinWidth 420 on a 400-wide area at left 0 gives bound max(0,
        // −20) = 0, so Left becomes 0 instead of throwing.
        Left = Math.Clamp(Left, area.Left, Math.Max(area.Left, area.Right - Width));
        Top = Math.Clamp(Top, area.Top, Math.Max(area.Top, area.Bottom - Height));
    }

    /// <summary>
    /// Below 640 px of window width the connection globe is drawn at half size, so the state and the
    /// Connect button keep their room, e.g. in the 420-px minimum window. The tabs' own grids follow
    /// their own widths (PlanLayout_SizeChanged, UsageColumns_SizeChanged).
    /// </summary>
    private void ApplyResponsiveLayout()
    {
        var compact = ActualWidth < 640;
        ConnectionGlobe.LayoutTransform = compact ? new ScaleTransform(.5, .5) : Transform.Identity;
        // The gap to the right of the globe halves along with its scale.
        ConnectionGlobe.Margin = new Thickness(0, 0, compact ? 10 : 20, 0);
    }

    /// <summary>
    /// A changed work area (taskbar moved, display resolution or scaling changed) fits the window
    /// to it again and re-applies the width-dependent layout.
    /// </summary>
    private void SystemParameters_Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SystemParameters.WorkArea)) return;
        FitWindowToWorkArea();
        ApplyResponsiveLayout();
    }

    /// <summary>
    /// Startup order: fit the window, start the timers, restore the local session, query the tunnel
    /// service, adopt or clear its connection, load the account, then auto-connect if still
    /// disconnected.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        FitWindowToWorkArea();
        ApplyResponsiveLayout();
        if (BuildConfiguration.Current.AnyTLSOnly)
        {
            // One quiet check runs immediately; the timer then repeats it every hour.
            _ = CheckUpdatesAsync(quiet: true);
            updateCheckTimer.Start();
        }
        sessionTimer.Start();
        // IsLoading is cleared after the outer try, so the node list leaves its loading state even
        // when startup fails.
        viewModel.Nodes.IsLoading = true;
        var localSessionRestored = false;
        try
        {
            // localSessionRestored is set only when Read does not throw, even if it returns no
            // session; a read error is logged and the user is treated as signed out.
            try { authSession = sessions.Read(); localSessionRestored = true; }
            catch (Exception restoreEx) { DiagnosticLog.Write("account.restore", restoreEx); }
            // A saved session is rendered at once, before any network call, so the account shows
            // while the service and account load.
            if (authSession is { } restoredSession)
            {
                RenderSignedInAccount(restoredSession);
                RenderEntitlement();
            }
            TunnelServiceStatus? serviceStatus = null;
            try
            {
                // On failure the service is marked unavailable: AnyTLSOnly builds show
                // PermissionRequired; other builds show the error as a message.
                serviceStatus = await PrepareTunnelServiceAsync(false);
                tunnelServiceAvailable = true;
                activeConnectionMode = serviceStatus.ConnectionMode;
                if (BuildConfiguration.Current.AnyTLSOnly)
                {
                    activeProxyPort = serviceStatus.ProxyPort;
                    // A connection already running in systemProxy mode gets the system proxy
                    // re-applied with the service's port. A missing port throws
                    // SystemProxyUnavailable, which the catch below logs.
                    if (serviceStatus is { State: "connected", ConnectionMode: "systemProxy" })
                        systemProxy.Apply(activeProxyPort ?? throw new InvalidOperationException("SystemProxyUnavailable"), controlPlane.BaseUri.Host);
                }
            }
            catch (Exception statusEx)
            {
                tunnelServiceAvailable = false;
                DiagnosticLog.Write("service.status", statusEx);
                if (BuildConfiguration.Current.AnyTLSOnly) SetState(ConnectionState.PermissionRequired, L("ErrorTunnelService"));
                else ShowMessage(FriendlyError(statusEx), true);
            }
            // The profile loads whether or not the service answered.
            LoadProfile();
            // A connection is adopted only when the service reports connected with a positive core
            // PID; the start time comes from the service, or now if it has none.
            if (serviceStatus?.State == "connected" && serviceStatus.CorePid is > 0)
            {
                connectionStartedAt = serviceStatus.StartedAt ?? DateTimeOffset.UtcNow;
                SetState(ConnectionState.Connecting);
                SetState(ConnectionState.Connected);
                if (BuildConfiguration.Current.AnyTLSOnly)
                {
                    // Reconnect and health bookkeeping restart from now, with the current uplink
                    // recorded as the physical network.
                    reconnectEligible = true;
                    lastConnectionTick = DateTimeOffset.UtcNow;
                    lastHealthCheck = DateTimeOffset.MinValue;
                    physicalNetwork = NetworkIdentity.CurrentUplink();
                    healthFailureSince = null;
                }
                timer.Start();
            }
            else if (serviceStatus?.State == "blocked")
            {
                SetState(ConnectionState.Connecting);
                SetState(ConnectionState.Blocked, L("UnexpectedBlocked"));
                if (BuildConfiguration.Current.AnyTLSOnly) await DisconnectAsync();
            }
            // The device key is remembered under the email, or under the user id when the email is
            // blank; a failure is only logged.
            if (authSession is { } loadedSession)
                try { sessions.RememberDeviceKey(loadedSession, sessions.DevicePublicKey(string.IsNullOrWhiteSpace(loadedSession.Email) ? loadedSession.UserId : loadedSession.Email), null); } catch (Exception keyEx) { DiagnosticLog.Write("account.restore-device-key", keyEx); }
            // Set before the account load, so timers and tab handlers can run while it is in
            // flight; it is set again after the try in case startup failed first.
            initialLoadComplete = true;
            RefreshHomeAnnouncementAsync();
            PromptForUpdateAsync();
            RenderEntitlement();
            DiagnosticLog.Write("app.ui-ready");
            // The intent generation is captured so that, if a newer connection intent appears
            // during the load, AuthRequired no longer clears the session and the resulting
            // cancellation is ignored.
            var accountLoadIntent = Volatile.Read(in connectionIntentGeneration);
            try { await LoadAccountAsync(includeDetails: !BuildConfiguration.Current.AnyTLSOnly); }
            catch (InvalidOperationException ex) when (ex.Message == "AuthRequired")
            {
                if (accountLoadIntent == Volatile.Read(in connectionIntentGeneration)) { sessions.Clear(); ResetAccountUI(); }
            }
            catch (OperationCanceledException) when (accountLoadIntent != Volatile.Read(in connectionIntentGeneration)) { }
            catch (Exception accountEx)
            {
                DiagnosticLog.Write("account.load", accountEx);
                // Offline when an entitlement is already known, otherwise Unavailable; the catalog
                // is flagged as failed only when no nodes were loaded.
                remoteDataState = entitlement is null ? RemoteDataState.Unavailable : RemoteDataState.Offline;
                if (nodes.Count == 0) viewModel.Nodes.CatalogFailed = true;
                RenderSelectedNode();
                RenderEntitlement();
                if (BuildConfiguration.Current.AnyTLSOnly) ShowError(accountEx, true);
                else ShowMessage(L("ErrorControl"), true);
            }
            AccountLoadingPanel.Visibility = Visibility.Collapsed;
            RefreshDiagnostics();
            // Auto-connect is tried only when the service answered and nothing connected or
            // blocked the state meanwhile.
            if (tunnelServiceAvailable && state.Current == ConnectionState.Disconnected)
                await TryAutoConnectAsync("launch");
        }
        catch (Exception ex) { ShowError(ex, false); }
        viewModel.Nodes.IsLoading = false;
        initialLoadComplete = true;
        // The welcome registration is offered only when reading the local session did not throw.
        welcomeRegistrationReady = localSessionRestored;
        PromptForUpdateAsync();
        RenderEntitlement();
        TryShowWelcomeRegistration();
        // A pending referral is handled only after the session and account have loaded.
        if (pendingReferralCode is not null)
            await ProcessPendingReferralAsync();
        RefreshHomeCouponReminderAsync();
    }

    /// <summary>
    /// Shows the registration panel only when every condition holds: the window is ready and
    /// active, not exiting, updating or authenticating, signed out, in a disconnected, permission
    /// or error state, on the first tab, not dismissed before, and no picker, login or registration
    /// panel is showing.
    /// </summary>
    private void TryShowWelcomeRegistration()
    {
        if (!welcomeRegistrationReady || !IsActive || exitRequested || updateDownloading || authenticationRunning || authSession is not null ||
            state.Current is not (ConnectionState.Disconnected or ConnectionState.PermissionRequired or ConnectionState.Error) || MainNavigation.SelectedIndex != 0 ||
            UiPreferencesStore.Current.WelcomeRegistrationDismissed || NodePickerPopup.IsOpen || LoginPanel.Visibility == Visibility.Visible || WelcomeRegistrationPanel.Visibility == Visibility.Visible) return;
        try
        {
            if (!sessions.AutomaticRegistrationAllowed) return;
            // Navigation stays disabled until DismissWelcomeRegistration_Click re-enables it.
            MainNavigation.IsEnabled = false;
            WelcomeRegistrationPanel.Visibility = Visibility.Visible;
            // Focus is deferred to Input priority so the panel is laid out first; the visibility
            // check skips focusing if it was closed meanwhile.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (WelcomeRegistrationPanel.Visibility == Visibility.Visible) WelcomeRegistrationSubmitButton.Focus();
            });
        }
        catch (Exception ex) { DiagnosticLog.Write("account.welcome-registration", ex); }
    }

    private void DismissWelcomeRegistration_Click(object sender, RoutedEventArgs e)
    {
        // Dismissal is ignored while authentication runs, so the panel is not closed
        // mid-registration.
        if (authenticationRunning) return;
        if (WelcomeRegistrationPanel.Visibility != Visibility.Visible) return;
        // If saving the preference fails, it is only logged; the panel still closes but can appear
        // again in this run.
        try { UiPreferencesStore.Update(preferences => preferences with { WelcomeRegistrationDismissed = true }); }
        catch (Exception ex) { DiagnosticLog.Write("account.welcome-dismiss", ex); }
        WelcomeRegistrationPanel.Visibility = Visibility.Collapsed;
        MainNavigation.IsEnabled = true;
        ConnectButton.Focus();
    }

    private void WelcomeRegistration_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Handled stops Escape from routing further once it has dismissed the panel.
        e.Handled = true;
        DismissWelcomeRegistration_Click(sender, e);
    }

    private void CouponReminder_Deactivated(object? sender, EventArgs e)
    {
        // A reminder still running keeps its owner, so it is not started twice.
        if (!couponReminderRunning) couponReminderOwner = null;
    }

    /// <summary>
    /// Runs what waits for an active window: the update prompt kept in updateForPrompt, the welcome
    /// registration and the coupon reminder. It also reloads the account once nextActivationRefreshAt
    /// has passed (each load moves it 30 seconds on), so returning after a while shows current data.
    /// </summary>
    private async void MainWindow_Activated(object? sender, EventArgs e)
    {
        if (!initialLoadComplete || exitRequested) return;
        await PromptForUpdateAsync();
        TryShowWelcomeRegistration();
        _ = RefreshHomeCouponReminderAsync();
        if (!BuildConfiguration.Current.AnyTLSOnly || authSession is not { } owner || accountDetailsLoading
            || connectionRequestRunning || DateTimeOffset.UtcNow < nextActivationRefreshAt) return;
        nextActivationRefreshAt = DateTimeOffset.UtcNow.AddSeconds(30);
        try { await LoadAccountAsync(false); }
        catch (InvalidOperationException ex) when (ex.Message == "AuthRequired" && OwnsAccount(owner)) { sessions.Clear(); ResetAccountUI(); }
        catch (Exception ex)
        {
            DiagnosticLog.Write("account.activation-refresh", ex);
            if (OwnsAccount(owner)) ShowError(ex, true);
        }
    }

    /// <summary>
    /// Shows on the home tab the first announcement live now (Active not false, StartsAt passed,
    /// EndsAt not reached). The list comes from ClientStatusAsync at most every 5 minutes
    /// (nextAnnouncementFetch; 1 minute after a failure), and homeAnnouncementTimer comes back at
    /// the next fetch or when the shown one ends, whichever is first.
    /// </summary>
    private async Task RefreshHomeAnnouncementAsync()
    {
        // announcementLoading prevents overlapping fetches; without a session nothing is shown or
        // rescheduled.
        if (announcementLoading || exitRequested || authSession is not { } owner) return;
        if (DateTimeOffset.UtcNow >= nextAnnouncementFetch)
        {
            announcementLoading = true;
            try
            {
                var status = await WithAuthenticatedAsync(session => controlPlane.ClientStatusAsync(session));
                // A session that changed during the fetch discards the result.
                if (!OwnsAccount(owner)) return;
                homeAnnouncements = status.Announcements;
                nextAnnouncementFetch = DateTimeOffset.UtcNow.AddMinutes(5);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Write("account.announcements", ex);
                if (!OwnsAccount(owner)) return;
                nextAnnouncementFetch = DateTimeOffset.UtcNow.AddMinutes(1);
            }
            finally { announcementLoading = false; }
        }
        var now = DateTimeOffset.UtcNow;
        var shown = homeAnnouncements.FirstOrDefault(item => item.Active != false
            && (item.StartsAt is null || item.StartsAt <= now) && (item.EndsAt is null || item.EndsAt > now));
        if (shown is null)
        {
            HomeAnnouncement.Visibility = Visibility.Collapsed;
            HomeAnnouncementSummary.Text = HomeAnnouncementBody.Text = "";
        }
        else if (shown != displayedHomeAnnouncement)
        {
            // A new announcement starts folded and fades in.
            HomeAnnouncementSummary.Text = shown.Title;
            HomeAnnouncementBody.Text = shown.Body;
            HomeAnnouncement.IsExpanded = false;
            HomeAnnouncement.Visibility = Visibility.Visible;
            announcementAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)).CreateClock();
            HomeAnnouncement.ApplyAnimationClock(OpacityProperty, announcementAnimation);
        }
        displayedHomeAnnouncement = shown;
        // E.g. now 12:00, next fetch 12:05, shown item ends 12:02: due is 12:02, so the timer
        // fires in 2 minutes; intervals below one second are raised to one second.
        var due = shown?.EndsAt is { } ends && ends < nextAnnouncementFetch ? ends : nextAnnouncementFetch;
        homeAnnouncementTimer.Interval = due - now > TimeSpan.FromSeconds(1) ? due - now : TimeSpan.FromSeconds(1);
        homeAnnouncementTimer.Start();
    }

    /// <summary>
    /// Reminds at most once per (UserId, DeviceId) until CouponReminder_Deactivated clears the
    /// owner. The usage check decides whether a reminder applies, the wallet coupons are fetched,
    /// and a coupon and plan pair is picked. The owner is recorded only after a successful check or
    /// fetch, so a failed call is retried on the next activation or tab change.
    /// </summary>
    private async Task RefreshHomeCouponReminderAsync()
    {
        if (!BuildConfiguration.Current.AnyTLSOnly || couponReminderRunning || authSession is not { } owner || !OwnsAccount(owner)) return;
        var key = (owner.UserId, owner.DeviceId);
        if (couponReminderOwner == key) return;
        var intent = Volatile.Read(in connectionIntentGeneration);
        couponReminderRunning = true;
        try
        {
            var account = await WithAuthenticatedAsync(session => controlPlane.UsageAsync(session, includeDetails: false));
            // After each await, both the account and the connection intent must be unchanged, or
            // the result is dropped.
            if (!OwnsAccount(owner) || intent != Volatile.Read(in connectionIntentGeneration)) return;
            if (!WalletCoupon.ShouldRemind(account.Entitlement, account.Subscription, DateTimeOffset.UtcNow))
            {
                couponReminderOwner = key;
                return;
            }
            var coupons = await WithAuthenticatedAsync(session => controlPlane.WalletCouponsAsync(session));
            if (!OwnsAccount(owner) || intent != Volatile.Read(in connectionIntentGeneration)) return;
            couponReminderOwner = key;
            var candidate = WalletCoupon.PickReminder(coupons, viewModel.Plans.Items, DateTimeOffset.UtcNow);
            if (candidate is null) return;
            var (coupon, offer) = candidate.Value;
            // Cash saved is price minus the coupon's payable amount for that plan, divided by 100,
            // e.g. (3000 − 2000) / 100 = 10.
            var cash = (decimal)(offer.PriceFen - coupon.PayableByPlan[offer.Id]) / 100;
            if (!BrandDialog.ConfirmHomeCoupon(this, offer.DisplayName, cash, coupon.StartsAt, coupon.ExpiresAt) || intent != Volatile.Read(in connectionIntentGeneration)) return;
            // The plan, period, promotion and coupon are set before switching tabs. The tab's
            // SelectionChanged handler then loads checkout with these preselected; on the Plans
            // tab already, no tab switch happens, so the load starts here.
            preferredPlanId = offer.Id;
            ApplyPlanPeriod(offer.DurationMonths);
            checkoutPromotion = CheckoutPromotion.Wallet;
            checkoutCouponCode = coupon.Code;
            // Setting SelectedItem to the tab already selected raises no SelectionChanged, hence
            // the direct load.
            if (MainNavigation.SelectedItem == PlansTab) _ = LoadCheckoutOptionsAsync(refreshWallet: true);
            MainNavigation.SelectedItem = PlansTab;
        }
        catch (Exception ex) { DiagnosticLog.Write("checkout.home-coupon", ex); }
        finally { couponReminderRunning = false; }
    }
}
